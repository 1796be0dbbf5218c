/*
 * Turns native drag-and-drop events from ExternalDragDropService into UI Toolkit behavior: hover
 * styling, the copy-or-none operation reported back to the OS, and delivery of dropped file paths.
 * A session starts at Enter. Enter resolves the event's window to either the UIDocument root or a
 * detached child window's tree, records that window's ID and scale, and snapshots every element
 * that carries the drop-target class. Over and Drop hit-test against that snapshot through
 * GetDropTargetAt. Leave, Drop or a new Enter ends the session through ClearState.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using SymeVex.NativeDragDrop;
using SymeVex.UIToolkit;
using SymeVex.UIToolkit.NativeWindow;

/// <summary>
/// 外部ファイルのドラッグ＆ドロップを処理するハンドラー。
///
/// クラス設計:
/// - ドロップ対象登録: ドラッグ開始(Enter)時に `file-drop-target` を付与した要素をスキャンし、ファイルドロップ対象として登録。
/// - メインウィンドウ: UIDocument のルート以下で判定。
/// - 子ウィンドウ対応: ウィンドウIDがメインウィンドウでない場合、子ウィンドウ（WindowDetachManager管理）に対して判定。
/// </summary>
public class ExternalDragDropHandler : MonoBehaviour
{
    [SerializeField] UIDocument uiDocument;

    /// <summary>
    /// Main-window tree, cached in Start; ResolveContext returns it for the main window ID.
    /// </summary>
    VisualElement root;

    /// <summary>
    /// ドロップ対象要素のクラス名。
    /// </summary>
    public const string DropTargetClass = "file-drop-target";
    /// <summary>
    /// Targets with this class still get FilesDroppedEvent on drop but are left out of
    /// OnFilesDropped. It only has an effect on elements that also carry DropTargetClass, since
    /// only those are registered.
    /// </summary>
    public const string LocalOnlyDropTargetClass = "file-drop-target-local";

    /// <summary>
    /// ドロップ対象をホバー中の見た目クラス。
    /// </summary>
    const string DropTargetHoverClass = "file-drop-target-hover";

    /// <summary>
    /// ファイルがドロップ対象にドロップされた時に発火されるイベント。
    /// </summary>
    public event System.Action<VisualElement, string[]> OnFilesDropped;
    /// <summary>
    /// Snapshot taken at Enter in tree-query order. The lookups walk it from the end, so elements
    /// later in the tree win. Elements that gain the class mid-drag are not seen until the next
    /// Enter.
    /// </summary>
    readonly List<VisualElement> dropTargets = new List<VisualElement>();

    /// <summary>
    /// 現在ホバー中のドロップ対象。
    /// </summary>
    VisualElement currentHoverTarget;

    /// <summary>
    /// 現在 native 側に通知しているドロップ操作の種別。
    /// </summary>
    DropOperation currentOperation = DropOperation.None;
    /// <summary>
    /// Window that started the session; Over, Leave and Drop events from any other ID are ignored.
    /// ClearState resets it to 0.
    /// </summary>
    int activeWindowId;
    bool sessionActive;

    /// <summary>
    /// 現在のドラッグセッションが子ウィンドウ（部分ウィンドウ）上で解決されたか。
    /// Enter で確定し、Leave/Drop まで保持する。
    /// true の場合は <see cref="sessionRoot"/> と <see cref="sessionScale"/> で判定する。
    /// </summary>
    bool sessionIsNativeWindow;
    VisualElement sessionRoot;
    float sessionScale = 1f;

    void Start()
    {
        root = uiDocument.rootVisualElement;

        if (ExternalDragDropService.Instance == null)
        {
            // The subscription that follows dereferences Instance, so the service must exist once
            // this driver has been added.
            new GameObject("ExternalDragDropDriver").AddComponent<ExternalDragDropDriver>();
        }

        ExternalDragDropService.Instance.EventReceived += OnDragEvent;
    }

    void OnDestroy()
    {
        if (ExternalDragDropService.Instance != null)
        {
            ExternalDragDropService.Instance.EventReceived -= OnDragEvent;
        }
    }

    /// <summary>
    /// Routes each native event to its handler; any other event type is dropped.
    /// </summary>
    void OnDragEvent(ExternalDragEvent ev)
    {
        switch (ev.Type)
        {
            case ExternalDragEventType.Enter:
                OnEnter(ev);
                break;
            case ExternalDragEventType.Over:
                OnOver(ev);
                break;
            case ExternalDragEventType.Leave:
                OnLeave(ev);
                break;
            case ExternalDragEventType.Drop:
                OnDrop(ev);
                break;
        }
    }

    /// <summary>
    /// ドラッグイベントのウィンドウIDから、判定対象となる VisualElement ツリーを解決する。
    /// メインウィンドウ（MainWindowId）の場合は UIDocument のルート。
    /// それ以外は WindowDetachManager が管理する子ウィンドウのドロップコンテキスト。
    /// </summary>
    /// <returns>解決できた場合は true</returns>
    bool ResolveContext(int windowId, out VisualElement hitRoot, out bool isNativeWindow)
    {
        if (windowId == ExternalDragDropService.Instance.MainWindowId)
        {
            hitRoot = root;
            isNativeWindow = false;
            return true;
        }

        // Any other ID counts only if WindowDetachManager exists and knows a drop context for it.
        // Otherwise both outs are cleared and the event is ignored.
        if (WindowDetachManager.instance != null
            && WindowDetachManager.instance.TryGetDropContext(windowId, out var hc))
        {
            hitRoot = hc;
            isNativeWindow = true;
            return true;
        }

        hitRoot = null;
        isNativeWindow = false;
        return false;
    }

    void OnEnter(ExternalDragEvent ev)
    {
        if (!ResolveContext(ev.WindowId, out var hitRoot, out var nativeWin))
        {
            // 対象ウィンドウでないドラッグとして無視する
            return;
        }

        // 直前のセッションが未終了（他アプリ上でウィンドウ移動→別ウィンドウへ飛ぶなど）でないかを確認する
        if (sessionActive)
        {
            // Ending the stale session first removes its hover state and resets the reported
            // operation before the new window takes over.
            ClearState();
        }

        Debug.Log($"[ExternalDragDrop] Enter ({ev.Paths.Count} paths)");

        activeWindowId = ev.WindowId;
        sessionActive = true;
        sessionIsNativeWindow = nativeWin;
        sessionRoot = hitRoot;
        // Scale is read from the service only for a detached window; the main window keeps 1.
        sessionScale = nativeWin
            ? ExternalDragDropService.Instance.GetContentScale(ev.WindowId)
            : 1f;

        // Enter 時にドロップ対象をウィンドウ単位でスキャン
        dropTargets.Clear();
        hitRoot.Query(className: DropTargetClass).ForEach((e) =>
        {
            dropTargets.Add(e);
        });
    }

    void OnOver(ExternalDragEvent ev)
    {
        if (!sessionActive || ev.WindowId != activeWindowId)
            return;

        VisualElement target = GetDropTargetAt(ev.Position);
        // When the hit changes, the old target is un-hovered (layer hover, class, event) before
        // the new one is hovered, so at most one element shows the hover state.
        if (target != currentHoverTarget)
        {
            // LayerDropTarget の hover クラスも OS の判定に合わせて更新する
            if (currentHoverTarget != null
                && LayerDropTarget.TryResolve(currentHoverTarget, out _, out var leaveTarget))
            {
                LayerDropTarget.SetHover(leaveTarget, false);
            }
            currentHoverTarget?.RemoveFromClassList(DropTargetHoverClass);
            SendHover(currentHoverTarget, false);

            currentHoverTarget = target;

            currentHoverTarget?.AddToClassList(DropTargetHoverClass);
            SendHover(currentHoverTarget, true);

            if (target != null
                && LayerDropTarget.TryResolve(target, out _, out var enterTarget))
            {
                LayerDropTarget.SetHover(enterTarget, true);
            }
        }

        // native 側の isOver (COPY vs NONE) を OS の受け入れ判定（file-drop-target ヒット有無）に同期する。
        var nextOperation = target != null ? DropOperation.Copy : DropOperation.None;
        // SetDropOperation is called only on a change: Copy while a target is under the cursor,
        // None otherwise. ClearState resets the cached value to None.
        if (nextOperation != currentOperation)
        {
            currentOperation = nextOperation;
            ExternalDragDropService.Instance.SetDropOperation(ev.WindowId, nextOperation);
        }
    }

    void OnLeave(ExternalDragEvent ev)
    {
        if (!sessionActive || ev.WindowId != activeWindowId)
            return;
        ClearState();
    }

    void OnDrop(ExternalDragEvent ev)
    {
        if (!sessionActive || ev.WindowId != activeWindowId)
            return;

        // Hit-tests again at the drop position instead of using currentHoverTarget, so a drop
        // without a preceding Over still finds its target.
        VisualElement target = GetDropTargetAt(ev.Position);

        if (target != null)
        {
            Debug.Log($"[ExternalDragDrop] Drop on target ({ev.Paths.Count} paths)");

            // イベントを発火
            var paths = new string[ev.Paths.Count];
            // Copied into a fresh array so both the C# event and the UI event receive a string[].
            for (int i = 0; i < paths.Length; i++)
                paths[i] = ev.Paths[i];

            // Local-only targets skip OnFilesDropped but still receive FilesDroppedEvent below.
            if (!target.ClassListContains(LocalOnlyDropTargetClass))
            {
                OnFilesDropped?.Invoke(target, paths);
            }

            // ターゲット要素に FilesDroppedEvent を発火（UI Toolkit側での処理用）
            using var dropEvt = FilesDroppedEvent.GetPooled(paths);
            // The pooled event goes back to its pool when the using scope ends, after SendEvent
            // has dispatched it.
            dropEvt.target = target;
            target.SendEvent(dropEvt);
        }

        // Runs whether or not a target was hit, so every handled drop ends the session.
        ClearState();
    }

    static void SendHover(VisualElement target, bool hovering)
    {
        if (target == null)
            return;
        using var evt = FileDragHoverEvent.GetPooled(hovering);
        evt.target = target;
        target.SendEvent(evt);
    }

    /// <summary>
    /// Undoes hover the same way OnOver does, then resets every session field so that later Over
    /// and Drop events are ignored until the next Enter.
    /// </summary>
    void ClearState()
    {
        // LayerDropTarget の hover クラスも解消する
        if (currentHoverTarget != null
            && LayerDropTarget.TryResolve(currentHoverTarget, out _, out var leaveTarget))
        {
            LayerDropTarget.SetHover(leaveTarget, false);
        }

        currentHoverTarget?.RemoveFromClassList(DropTargetHoverClass);
        SendHover(currentHoverTarget, false);
        currentHoverTarget = null;
        currentOperation = DropOperation.None;
        dropTargets.Clear();

        sessionActive = false;
        sessionIsNativeWindow = false;
        sessionRoot = null;
        sessionScale = 1f;
        activeWindowId = 0;
    }

    /// <summary>
    /// 指定座標において、最も優先度が高いドロップ対象要素を探す。
    /// 解決順序:
    ///   1. ネイティブウィンドウの場合: コンテンツスケールで座標を変換し、汎用ドロップターゲット→全ドロップターゲットの順に総当り。
    ///   2. カーソル下 PickElement または親階層にある登録済み汎用ドロップターゲット
    ///   3. カーソル下と同一 Window 内で座標を含む登録済み汎用ドロップターゲット（手前から）
    ///   4. カーソル下 PickElement が LayerDropTarget 系ならその解決先
    ///   5. カーソル下 PickElement または親階層にある登録済みドロップターゲット
    ///   6. 同一 Window 内で座標を含む登録済みドロップターゲット（Window 内なら見つからなければ null）
    ///   7. Window 外の場合は全登録対象から座標を含むものを総当り
    /// </summary>
    VisualElement GetDropTargetAt(Vector2 position)
    {
        // ネイティブウィンドウの場合
        if (sessionIsNativeWindow)
        {
            // position は RuntimePanelUtils.ScreenToPanel 経由（ワールド関連の値）
            // だが NW のパネルサイズはスケール済みの logicalSize なので、
            // PickElement で使う座標（ローカルレイアウトピクセル / ワールドピクセル）は
            // position / sessionScale。
            float ns = sessionScale != 0f ? sessionScale : 1f;
            // Example: with scale 2, position (400, 300) becomes (200, 150). A zero scale is
            // treated as 1.
            var im2 = position / ns;

            // 写像して総当り
            var hit = FirstWorldBoundHit(im2, true);
            // Generic targets win over layer targets. There is no Window filtering here, so both
            // passes scan the whole snapshot.
            if (hit != null) return hit;

            hit = FirstWorldBoundHit(im2, false);
            if(hit != null) return hit;

            return null;
        }

        var p = sessionRoot?.panel;
        if (p == null) return null;
        // Converted once; the same panel point is used for Pick and for every worldBound test
        // below.
        var full = RuntimePanelUtils.ScreenToPanel(p, position);
        var pick = p.Pick(full);
        // Null when pick is null or sits outside any Window, and that decides whether the scans
        // below are limited to one Window.
        var win = FindWindowAncestor(pick);
        if (pick != null)
        {
            for (var cur = pick; cur != null; cur = cur.parent)
            {
                if (!ContainsDropTarget(cur) || !IsGenericFileDropTarget(cur)) continue;
                return cur;
            }
        }

        if (win != null)
        {
            // Back-to-front scan limited to targets in the same Window as pick, so a target under
            // the cursor that belongs to another Window is skipped.
            for (int i = dropTargets.Count - 1; i >= 0; i--)
            {
                var t = dropTargets[i];
                if (!IsGenericFileDropTarget(t)) continue;
                if (!t.worldBound.Contains(full)) continue;
                if (FindWindowAncestor(t) != win) continue;
                return t;
            }
        }

        if (pick != null)
        {
            // Layer targets are tried only after no generic target has matched.
            if (LayerDropTarget.TryResolve(pick, out _, out var layerTarget))
                return layerTarget;
            for (var cur = pick; cur != null; cur = cur.parent)
            {
                if (ContainsDropTarget(cur)) return cur;
            }
        }
        
        if (win != null)
        {
            for (int i = dropTargets.Count - 1; i >= 0; i--)
            {
                var t = dropTargets[i];
                if (!t.worldBound.Contains(full)) continue;
                if (FindWindowAncestor(t) != win) continue;
                return t;
            }
            // Inside a Window a miss ends the search, so targets of other Windows are never
            // reached through the global scan.
            return null;
        }

        // Window 外の場合、ドロップターゲットを総当り
        return FirstWorldBoundHit(full);
    }

    /// <summary>
    /// 登録済みドロップターゲットを手前から総当りで判定し、
    /// 最初に <paramref name="panelPos"/> を包含した <see cref="VisualElement"/> を返す。
    /// </summary>
    VisualElement FirstWorldBoundHit(Vector2 panelPos, bool genericOnly = false)
    {
        for (int i = dropTargets.Count - 1; i >= 0; i--)
        {
            var t = dropTargets[i];
            if (genericOnly && !IsGenericFileDropTarget(t)) continue;
            if (!t.worldBound.Contains(panelPos)) continue;
            return t;
        }
        return null;
    }
    
    /// <summary>
    /// True for drop-target elements without the layer-drop-target class; GetDropTargetAt prefers
    /// these over layer targets.
    /// </summary>
    public static bool IsGenericFileDropTarget(VisualElement element)
    {
        return element.ClassListContains(DropTargetClass) && !element.ClassListContains("layer-drop-target");
    }

    bool ContainsDropTarget(VisualElement element)
    {
        // Compares references against the Enter snapshot, so an element that got the class after
        // Enter returns false.
        for (int i = 0; i < dropTargets.Count; i++)
        {
            if (dropTargets[i] == element) return true;
        }
        return false;
    }

    /// <summary>
    /// 親方向に辿り <see cref="Window"/> を最初に持つ祖先を返す（同一 Window 内に対象が含まれるかの判定用）。
    /// </summary>
    public static Window FindWindowAncestor(VisualElement element)
    {
        // Starts at element itself, so a Window passed in is returned; null input returns null.
        for (var cur = element; cur != null; cur = cur.parent)
        {
            if (cur is Window w) return w;
        }
        return null;
    }
}
