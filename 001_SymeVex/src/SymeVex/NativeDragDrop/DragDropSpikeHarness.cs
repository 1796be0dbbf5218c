/*
 * Attaches the main window to the native drag-drop plugin once in Start, then drains the plugin's
 * event queue every Update and turns Enter/Over/Leave/Drop into latched pass flags, a short log
 * and a copy/none drop operation. OnGUI only reads that state to draw the accept zone, a crosshair
 * and a status panel. If initialization or attach fails, _available stays false, so Update and
 * OnDestroy do nothing and DD_Shutdown runs only after a successful attach. Every path read shares
 * one growable UTF-8 buffer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.NativeDragDrop
{
    /// <summary>
    /// Validation harness for the native SynapseDragDrop plugin: the left
    /// half of the screen accepts drops so Enter/Over/stationary Over/Leave/
    /// Drop and the drop cursor can be checked by hand in a standalone player.
    /// The shippable lifecycle is
    /// <see cref="ExternalDragDropDriver"/> +
    /// <see cref="ExternalDragDropService"/>.
    /// </summary>
    public class DragDropSpikeHarness : MonoBehaviour
    {
        /// <summary>UTF-8 buffer, grows on demand when a path does not fit.</summary>
        byte[] _pathBuf = new byte[1024];
        /// <summary>
        /// Holds at most ten timestamped lines, because Log drops the oldest entry once the count
        /// passes ten.
        /// </summary>
        readonly List<string> _log = new List<string>();
        int _windowId;
        bool _available;
        float _scale;
        Vector2 _lastPos;
        /// <summary>
        /// -1 means no Over has arrived yet, and OnGUI then shows the age as -1 ms.
        /// </summary>
        float _lastOverTime = -1f;
        int _overCount;
        /// <summary>
        /// -1 differs from both 0 and 1, so the first dragging frame after an Enter always sends
        /// DD_SetDropOperation.
        /// </summary>
        int _lastOp = -1;
        bool _dragging;
        /// <summary>
        /// The pass flags are latched: they are set once and never cleared for the life of the
        /// component.
        /// </summary>
        bool _passEnter, _passOver, _passStationary, _passLeave, _passDrop;
        Vector2 _stillAnchor;
        /// <summary>
        /// A value below zero means no stillness anchor has been taken yet.
        /// </summary>
        float _stillStart = -1f;

        void Start()
        {
            // The plugin reports failure as 0, so the harness stays unavailable and draws only the
            // editor notice.
            if (SynapseDragDropPlugin.DD_Initialize() == 0)
            {
                Log("DD_Initialize FAILED");
                return;
            }
            // A window id of 0 means the attach failed, and every later plugin call needs a valid
            // id.
            _windowId = SynapseDragDropPlugin.DD_AttachMainWindow();
            if (_windowId == 0)
            {
                Log("DD_AttachMainWindow FAILED");
                return;
            }
            _scale = SynapseDragDropPlugin.DD_GetContentScale(_windowId);
            _available = true;
            Log($"attached windowId={_windowId} scale={_scale:0.##} screen={Screen.width}x{Screen.height}");
        }

        void OnDestroy()
        {
            if (!_available)
            {
                return;
            }
            SynapseDragDropPlugin.DD_Shutdown();
            _available = false;
        }

        void Update()
        {
            if (!_available)
            {
                return;
            }

            // Empties the whole queue each frame; _lastPos is overwritten by every event type, so
            // after Leave or Drop it holds the exit or drop point.
            while (SynapseDragDropPlugin.DD_PollEvent(out var ev) != 0)
            {
                _lastPos = new Vector2(ev.x, ev.y);
                switch (ev.type)
                {
                    // Enter resets _lastOp and the stillness timer, so the new drag resends its
                    // cursor operation and starts its stationary check from scratch.
                    case 1: // Enter
                        _dragging = true;
                        _passEnter = true;
                        _lastOp = -1;
                        _stillStart = -1f;
                        Log($"ENTER ({ev.x:0},{ev.y:0}) files={ev.fileCount} [{ReadFirstPath(ev.fileCount)}]");
                        break;
                    case 2: // Over
                        // Counts Overs since the last Leave or Drop; Enter does not reset the
                        // count.
                        _overCount++;
                        _passOver = true;
                        _lastOverTime = Time.realtimeSinceStartup;
                        break;
                    case 4: // Drop
                        _dragging = false;
                        _passDrop = true;
                        Log($"DROP  ({ev.x:0},{ev.y:0}) files={ev.fileCount} inTarget={IsInTarget(ev.x)}");
                        // GetPath returns null when a path is unavailable, and the interpolation
                        // then logs an empty entry.
                        for (int i = 0; i < ev.fileCount; i++)
                        {
                            Log($"   [{i}] {SynapseDragDropPlugin.GetPath(i, ref _pathBuf)}");
                        }
                        _overCount = 0;
                        break;
                    case 3: // Leave
                        _dragging = false;
                        _passLeave = true;
                        Log($"LEAVE ({ev.x:0},{ev.y:0}) overs={_overCount}");
                        _overCount = 0;
                        break;
                }
            }

            if (_dragging)
            {
                // The drop is accepted on the left half, so the cursor there
                // should read as a copy pointer (and as a forbidden pointer
                // over the right half). 1 = copy, 0 = none.
                int op = IsInTarget(_lastPos.x) ? 1 : 0;
                // The native call is made only on a change; for example, on a 1920-wide screen,
                // moving from x=100 to x=1200 flips op from 1 to 0 once.
                if (op != _lastOp)
                {
                    SynapseDragDropPlugin.DD_SetDropOperation(_windowId, op);
                    _lastOp = op;
                }

                // Stationary pass: hold still and check that Over keeps
                // arriving.
                float now = Time.realtimeSinceStartup;
                // Re-anchors when the cursor has moved more than 8 px. Otherwise the pass needs
                // more than 0.8 s of stillness and an Over within the last 0.3 s. Example: anchor
                // at t=10.0, still at 10.9, last Over at 10.8 gives a pass.
                if (_stillStart < 0f || Vector2.Distance(_lastPos, _stillAnchor) > 8f)
                {
                    _stillAnchor = _lastPos;
                    _stillStart = now;
                }
                else if (now - _stillStart > 0.8f && now - _lastOverTime < 0.3f)
                {
                    _passStationary = true;
                }
            }
        }

        /// <summary>Game-space (GUI, top-left origin) position → accept zone.</summary>
        bool IsInTarget(float xPixels)
        {
            // Uses top-left origin pixels, so on a 1920-wide screen x < 960 accepts.
            return xPixels < Screen.width * 0.5f;
        }

        string ReadFirstPath(int count)
        {
            // With no files, Enter logs an empty bracket instead of calling the plugin.
            if (count <= 0)
            {
                return "";
            }
            return SynapseDragDropPlugin.GetPath(0, ref _pathBuf);
        }

        void Log(string s)
        {
            Debug.Log("[DragDropSpike] " + s);
            // Right-aligns the time in seven characters with one decimal, so the log lines up.
            _log.Add($"{Time.realtimeSinceStartup,7:0.0}  {s}");
            if (_log.Count > 10)
            {
                _log.RemoveAt(0);
            }
        }

        GUIStyle _big, _mid, _small;
        int _fontBase;

        void EnsureStyles()
        {
            // The overlay scales with the window so it stays legible on HiDPI /
            // 4K displays; recreate the styles only when the base font size changes.
            int baseFont = Mathf.Clamp(Mathf.RoundToInt(Screen.height * 0.024f), 18, 44);
            // The styles are built lazily from GUI.skin, which Unity allows only inside OnGUI, and
            // they are rebuilt only when the base size changes.
            if (_big != null && baseFont == _fontBase)
            {
                return;
            }
            _fontBase = baseFont;
            _big = new GUIStyle(GUI.skin.label) { fontSize = (int)(baseFont * 1.3f), fontStyle = FontStyle.Bold };
            _mid = new GUIStyle(GUI.skin.label) { fontSize = baseFont };
            _small = new GUIStyle(GUI.skin.label) { fontSize = (int)(baseFont * 0.75f) };
        }

        void Check(string label, bool pass)
        {
            _mid.normal.textColor = pass ? new Color(0.3f, 1.0f, 0.4f) : new Color(1f, 1f, 1f, 0.45f);
            GUILayout.Label((pass ? "✓ " : "・ ") + label, _mid);
        }

        void OnGUI()
        {
            EnsureStyles();

            // Left half = this window's drop zone.
            GUI.color = new Color(0.2f, 0.9f, 0.4f, _dragging && _lastOp == 1 ? 0.28f : 0.10f);
            // The zone brightens to alpha 0.28 only while a drag is in progress and the copy
            // operation has been sent.
            GUI.DrawTexture(new Rect(0, 0, Screen.width * 0.5f, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(20, Screen.height * 0.45f, Screen.width * 0.5f, 120f), "← 左半分 = 受け入れゾーン(コピーカーソル)", _big);
            GUI.Label(new Rect(20, Screen.height * 0.45f + _fontBase * 2, Screen.width * 0.5f, 120f), "   右半分 = 拒否(落とせないカーソル)", _mid);

            if (_dragging)
            {
                GUI.color = Color.yellow;
                // Draws a 48 px crosshair centred on the last reported event position.
                GUI.DrawTexture(new Rect(_lastPos.x - 24, _lastPos.y - 2, 48, 4), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(_lastPos.x - 2, _lastPos.y - 24, 4, 48), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // Right column: status panel.
            GUILayout.BeginArea(new Rect(Screen.width * 0.52f, 10, Screen.width * 0.46f, Screen.height - 20), GUI.skin.box);

            GUILayout.Label(_available ? $"SynapseDragDrop spike   win={_windowId}  scale={_scale:0.##}" : "SynapseDragDrop spike  ※エディタでは動きません(スタンドアロン専用)", _big);
            Check("Enter 受信(進入)", _passEnter);
            Check($"Over 受信(ドラッグ中の座標イベント)  count={_overCount}", _passOver);
            Check("静止中も周期 Over(止めたまま1秒待つと✓)", _passStationary);
            Check("Leave 受信(外へ離脱)", _passLeave);
            Check("Drop 受信(左半分に落とす)", _passDrop);

            // The colour is set just for the hint label and then restored to white, so the log
            // lines below draw white.
            _small.normal.textColor = new Color(1f, 0.85f, 0.4f);
            GUILayout.Label("手動確認: ①右半分では落とせない(カーソルが禁止マーク) ②リサイズ/フルスクリーン後も Enter/Over が来る", _small);
            _small.normal.textColor = Color.white;

            if (_dragging)
            {
                // The age stays -1 until the first Over has ever been received.
                float ageMs = _lastOverTime < 0f ? -1f : (Time.realtimeSinceStartup - _lastOverTime) * 1000f;
                GUILayout.Label($"pos=({_lastPos.x:0},{_lastPos.y:0})  op={(_lastOp == 1 ? "Copy" : "None")}  最後のOverから {ageMs:0} ms", _mid);
            }

            // Separates the log from the checklist by half the base font size.
            GUILayout.Space(_fontBase / 2);
            foreach (var line in _log)
            {
                GUILayout.Label(line, _small);
            }
            GUILayout.EndArea();
        }
    }
}
