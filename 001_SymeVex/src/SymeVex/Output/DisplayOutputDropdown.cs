/*
 * Builds a label and dropdown row that routes one screen, found by the GUID the callback returns,
 * to Off, a display or a DeckLink device through DisplayOutputManager. Refresh rebuilds the
 * choices on manager events, on license changes and after each selection. OnSelected maps the
 * chosen position back with the same order Refresh builds: Off, then displays, then devices. The
 * owner adds Root to its view and calls Dispose to detach the handlers.
 */
using System;
using System.Collections.Generic;
using SymeVex.License;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.Output
{
    /// <summary>
    /// 親(レンダリング)ウィンドウの設定ビューから共通で使う「Output:」プルダウン。
    /// 選択肢は Off / ウィンドウ名(Display N) / DeckLink 機器 (Studio 以外では "(Studio)" 付き)。
    /// 親ウィンドウの構築時に Root を追加し、
    /// 親を破棄する前に Dispose を呼ぶこと。
    /// </summary>
    public sealed class DisplayOutputDropdown : IDisposable
    {
        static readonly Color LabelColor = new Color(0.7f, 0.7f, 0.7f);

        readonly DropdownField dropdown;
        readonly Func<string> getScreenGuid;
        /// <summary>
        /// Records whether the manager handlers were attached, since the manager may be null at
        /// construction.
        /// </summary>
        bool subscribed;
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate instance.
        /// </summary>
        readonly Action<LicenseType> onLicenseChanged;

        public VisualElement Root { get; }
        public Label Label { get; }

        /// <summary>getScreenGuid は対象 Screen の GUID (親ウィンドウの構築中に呼ばれる)</summary>
        public DisplayOutputDropdown(Func<string> getScreenGuid, string labelText = "Output")
        {
            this.getScreenGuid = getScreenGuid;

            Root = new VisualElement();
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.alignItems = Align.Center;

            var label = new Label(labelText);
            label.style.color = LabelColor;
            label.style.marginRight = 6;
            Root.Add(label);
            Label = label;

            dropdown = new DropdownField();
            dropdown.style.minWidth = 120;
            // Refresh uses SetValueWithoutNotify, so rebuilding the list does not fire this
            // callback.
            dropdown.RegisterValueChangedCallback(_ => OnSelected());
            Root.Add(dropdown);

            var mgr = DisplayOutputManager.instance;
            if (mgr != null)
            {
                mgr.DisplaysChanged += Refresh;
                mgr.OutputStateChanged += Refresh;
                subscribed = true;
            }
            onLicenseChanged = _ => Refresh();
            if (LicenseManager.Instance != null)
                LicenseManager.Instance.OnLicenseChanged += onLicenseChanged;

            Refresh();
        }

        public void Refresh()
        {
            var mgr = DisplayOutputManager.instance;
            string guid = getScreenGuid();
            // Without a manager or GUID, the dropdown is shown disabled with only Off.
            if (mgr == null || string.IsNullOrEmpty(guid))
            {
                dropdown.choices = new List<string> { "Off" };
                dropdown.SetValueWithoutNotify("Off");
                dropdown.SetEnabled(false);
                return;
            }
            dropdown.SetEnabled(true);
            var dest = mgr.ActiveDestination(guid);

            var choices = new List<string> { "Off" };
            // Stays 0 (Off) when the current destination matches no listed entry.
            int index = 0;
            for (int i = 0; i < mgr.Displays.Count; i++)
            {
                var d = mgr.Displays[i];
                choices.Add(d.Label);
                if (dest.IsDisplay && dest.displayId == d.id) index = choices.Count - 1;
            }
            // Devices are still listed when DeckLink is not allowed, only with the suffix added.
            string suffix = mgr.DeckLinkAllowed ? "" : " (Studio)";
            foreach (var device in mgr.DeckLinks.Devices)
            {
                choices.Add(device.Label + suffix);
                if (dest.IsDeckLink && dest.deckLinkId == device.persistentId) index = choices.Count - 1;
            }

            dropdown.choices = choices;
            dropdown.SetValueWithoutNotify(choices[Mathf.Clamp(index, 0, choices.Count - 1)]);
        }

        void OnSelected()
        {
            var mgr = DisplayOutputManager.instance;
            string guid = getScreenGuid();
            if (mgr == null || string.IsNullOrEmpty(guid)) return;

            // With 2 displays and 1 device, indices 1–2 pick displays and 3 picks device 3-1-2 =
            // 0. An index of -1 (no selection) also deactivates.
            int selected = dropdown.index;
            int displayCount = mgr.Displays.Count;
            if (selected <= 0)
                mgr.Deactivate(guid);
            else if (selected - 1 < displayCount)
                mgr.Activate(guid, mgr.Displays[selected - 1].id);
            else if (selected - 1 - displayCount < mgr.DeckLinks.Devices.Count)
            {
                var device = mgr.DeckLinks.Devices[selected - 1 - displayCount];
                mgr.Activate(guid, mgr.DeckLinkDestinationFor(device.persistentId), true);
            }
            // Re-reads the manager's real destination so the dropdown shows what actually took
            // effect.
            Refresh();
        }

        public void Dispose()
        {
            var mgr = DisplayOutputManager.instance;
            if (subscribed && mgr != null)
            {
                mgr.DisplaysChanged -= Refresh;
                mgr.OutputStateChanged -= Refresh;
            }
            // Cleared even when the manager is gone, so a second Dispose does not detach again.
            subscribed = false;
            if (LicenseManager.Instance != null)
                LicenseManager.Instance.OnLicenseChanged -= onLicenseChanged;
        }
    }
}
