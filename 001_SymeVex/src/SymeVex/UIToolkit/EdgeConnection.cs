/*
 * Represents one wire between two ports and holds its drawn line, hit box, data-flow and mute
 * subscriptions, and an optional mute toggle. Register and Unregister add or remove the connection
 * in both ports' lists, then resync each port's connection count and active count. Selection
 * toggles a "selected" class on the line and repaints it, and Delete passes removal to the shared
 * EdgeManager instance.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class EdgeConnection : ISelectable
    {
        /// <summary>
        /// Observable mute state; every connection starts unmuted.
        /// </summary>
        public ReactiveProperty<bool> Muted { get; } = new ReactiveProperty<bool>(false);

        public Port FromPort { get; set; }
        public Port ToPort { get; set; }
        public ConnectionLine DrawLine { get; set; }
        public ConnectionLineHitBox HitBox { get; set; }
        public IDisposable DataFlowSubscription { get; set; }
        public bool IsSelected { get; set; }

        public IDisposable MuteSubscription { get; set; }
        public VisualElement MuteToggle { get; set; }
        public List<MidiMapping> MuteMidiMappings { get; set; }

        /// <summary>
        /// Places the toggle at the segment midpoint, shifted up and left by 8 px, and rotates it
        /// to the line's direction. For start (0,0) and end (100,100): midpoint (50,50), style
        /// left/top 42, angle atan2(100,100) = 45 degrees.
        /// </summary>
        public void UpdateMutePosition(Vector2 start, Vector2 end)
        {
            if (MuteToggle == null) return;
            Vector2 mid = (start + end) * 0.5f;
            MuteToggle.style.left = mid.x - 8;
            MuteToggle.style.top = mid.y - 8;
            float angle = Mathf.Atan2(end.y - start.y, end.x - start.x) * Mathf.Rad2Deg;
            MuteToggle.style.rotate = new Rotate(new Angle(angle));
        }

        public void Register()
        {
            FromPort?.Connections.Add(this);
            // The count is assigned from the list size rather than incremented, so it matches the
            // list after the add.
            FromPort.ConnectionCount.Value = FromPort.Connections.Count;
            FromPort.RefreshActiveConnectionCount();
            ToPort?.Connections.Add(this);
            ToPort.ConnectionCount.Value = ToPort.Connections.Count;
            ToPort.RefreshActiveConnectionCount();
        }

        public void Unregister()
        {
            FromPort?.Connections.Remove(this);
            // Same resync as Register, here after removal, so both ports' counts fall back to
            // their list sizes.
            FromPort.ConnectionCount.Value = FromPort.Connections.Count;
            FromPort.RefreshActiveConnectionCount();
            ToPort?.Connections.Remove(this);
            ToPort.ConnectionCount.Value = ToPort.Connections.Count;
            ToPort.RefreshActiveConnectionCount();
        }

        /// <summary>刷新连接两端的有效连线数</summary>
        public void RefreshActiveConnectionCounts()
        {
            FromPort?.RefreshActiveConnectionCount();
            ToPort?.RefreshActiveConnectionCount();
        }

        public void OnSelected()
        {
            IsSelected = true;
            // The class change alone may not redraw a custom-drawn line, so a repaint is requested
            // as well.
            DrawLine?.AddToClassList("selected");
            DrawLine?.MarkDirtyRepaint();
        }

        public void OnDeselected()
        {
            IsSelected = false;
            DrawLine?.RemoveFromClassList("selected");
            DrawLine?.MarkDirtyRepaint();
        }

        public void Delete()
        {
            // Removal goes through the static EdgeManager instance; if none exists the call does
            // nothing.
            EdgeManager.instance?.RemoveConnection(this);
        }
    }
}
