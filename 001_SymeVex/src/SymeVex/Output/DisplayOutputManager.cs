/*
 * Keeps one transport per screen guid that sends that screen's render texture to a fullscreen
 * display or a DeckLink device, and copies every active one out at the end of each frame through a
 * coroutine started in Awake. Activate is the single path that checks the destination, the plan,
 * GPU present and device presence, then moves, takes over or replaces a transport, stops
 * conflicting outputs and records the choice in SystemSettings. LateUpdate polls every two seconds
 * to refresh displays and DeckLink devices, retry startup restores, stop outputs whose destination
 * vanished and resume them when it returns. Update handles each transport's exit shortcut and a
 * Cmd/Ctrl+T toggle. Saved records run from oldest to newest active, and the newest is mirrored
 * into single-output legacy fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SymeVex.Localization;
using UnityEngine;
using SymeVex.Layer;
using SymeVex.License;
using SymeVex.Mapper;
using SymeVex.Serialize;
using SymeVex.UIToolkit.NativeWindow;
using SymeVex.Utility;

namespace SymeVex.Output
{
/// <summary>
/// Screenの映像をディスプレイ（フルスクリーン）または DeckLink へ出力するマネージャ。
/// 出力先ごとのトランスポートを Screen 単位で保持し、フレーム終端で映像を転送する。
/// </summary>
public class DisplayOutputManager : MonoBehaviour
{
    /// <summary>
    /// Singleton set by the first Awake and cleared in OnDestroy; DestinationLabel reads DeckLinks
    /// through it.
    /// </summary>
    public static DisplayOutputManager instance;

    /// <summary>
    /// Frame source used by SourceFor only when no SynapseMapperManager exists, and then only for
    /// the "__screen_master__" guid.
    /// </summary>
    [SerializeField] private MasterOutput masterOutput;
    public IReadOnlyList<DisplayEntry> Displays => displays;
    private readonly List<DisplayEntry> displays = new List<DisplayEntry>();

    public DeckLinkDeviceRegistry DeckLinks { get; } = new DeckLinkDeviceRegistry();
    /// <summary>ディスプレイ列挙・接続/切断のポーリング間隔（Window Manager の ENUM_POLL_INTERVAL 相当）。</summary>
    private const float DisplayPollIntervalSec = 2f;

    /// <summary>
    /// State per screen guid. Entries are added by GetOrCreate (Deactivate included) and are only
    /// removed in OnDestroy, so an inactive entry keeps its lastDestination and flags for later
    /// resumes.
    /// </summary>
    private readonly Dictionary<string, ScreenOutput> outputs = new Dictionary<string, ScreenOutput>();
    /// <summary>
    /// Startup restores still waiting for their Screen to appear; retried on each poll until empty
    /// or past pendingRestoreDeadline.
    /// </summary>
    private readonly List<PendingRestore> pendingRestores = new List<PendingRestore>();
    /// <summary>
    /// Output the free-plan Cmd/Ctrl+T resume reactivates.
    /// </summary>
    private ScreenOutput lastActiveOutput;
    /// <summary>
    /// Built from unscaled time, so polling keeps its two-second pace whatever Time.timeScale is.
    /// </summary>
    private float pollAccum;
    private float pendingRestoreDeadline;

    public event Action DisplaysChanged;
    /// <summary>出力の状態が変わった（開始・停止・移動）。</summary>
    public event Action OutputStateChanged;

    private void Awake()
    {
        // A duplicate removes only this component, not its GameObject.
        if (instance == null)
        {
            instance = this;
            if (masterOutput == null) masterOutput = FindObjectOfType<MasterOutput>();

            // Displays and DeckLink devices are listed before any Activate call or restore runs.
            RefreshDisplays();
            DeckLinks.Refresh();
            StartCoroutine(PresentLoop());
        }
        else
        {
            Destroy(this);
        }
    }

    private void Start()
    {
        // Destroy(this) on a duplicate takes effect later, so its Start can still run; this guard
        // stops it from restoring outputs a second time.
        if (instance != this) return;

        // 起動時の自動復帰（Window Manager の displayOutAutoRestoreEnabled 相当）。
        SystemSettings.Data settings = SystemSettings.Values;
        // Run first so a value left only in the legacy single-output fields shows up as the newest
        // record.
        MigrateOutputRecords(settings);
        List<SystemSettings.DisplayOutRecord> records = settings.displayOutRecords;
        if (!settings.displayOutAutoRestoreEnabled || records.Count == 0) return;
        // 無料プランは末尾1件に限り復帰対象にする: 記録は直近アクティブ順（最後が最新）なので、
        // 末尾の記録がSaveOutputIntentで記録したアクティブ状態になる。
        int first = LicenseManager.HasStudio ? 0 : records.Count - 1;
        for (int i = first; i < records.Count; i++)
        {
            pendingRestores.Add(new PendingRestore
            {
                screenGuid = records[i].screenGuid,
                destination = DestinationOf(records[i])
            });
        }
        // マッパーの起動順は保証できないので、
        // 起動直後と定期ポーリングで試行し、全部解決したら終了、30秒で諦める。
        pendingRestoreDeadline = Time.unscaledTime + PendingRestoreTimeoutSec;
        // First attempt right away; whatever stays queued is retried by LateUpdate every poll.
        TryPendingRestore();
    }

    private void TryPendingRestore()
    {
        if (pendingRestores.Count == 0) return;
        // Past the 30-second deadline every remaining entry is logged and dropped without another
        // lookup.
        if (Time.unscaledTime > pendingRestoreDeadline)
        {
            foreach (var p in pendingRestores)
                Debug.LogWarning("[DisplayOutput] 起動時復帰の対象 Screen が見つからないため諦めます (guid=" + p.screenGuid + ")");
            pendingRestores.Clear();
            return;
        }
        SynapseMapperManager manager = SynapseMapperManager.instance;
        // Iterates a copy because entries whose Screen is still missing are added back to
        // pendingRestores inside the loop.
        var queue = new List<PendingRestore>(pendingRestores);
        pendingRestores.Clear();
        foreach (var p in queue)
        {
            // With no manager the Screen check is skipped, as in Activate. An entry whose Screen
            // exists but whose destination is absent is dropped, not retried.
            if (manager != null && manager.FindScreen(p.screenGuid) == null)
            {
                pendingRestores.Add(p);
            }
            else if (DestinationPresent(p.destination))
            {
                // Non-interactive, so no plan dialogs appear during a startup restore.
                Activate(p.screenGuid, p.destination, interactive: false);
            }
        }
    }

    private ScreenDestination DestinationOf(SystemSettings.DisplayOutRecord record)
    {
        // A DeckLink record rebuilds its destination from the stored device settings; a display
        // record needs only its id.
        return record.destinationType == (int)ScreenDestinationType.DeckLink
            ? DeckLinkDestinationFor(record.deckLinkId)
            : ScreenDestination.Display(record.displayId);
    }

    public bool DeckLinkAllowed => LicenseManager.HasStudio;

    /// <summary>出力先の利用可否（Studio以上が必要な出力先かどうか）。</summary>
    public bool DestinationAllowed(ScreenDestination destination)
    {
        return !destination.IsDeckLink || DeckLinkAllowed;
    }

    public ScreenDestination DeckLinkDestinationFor(long persistentId)
    {
        // The mode fix-up below edits settings, which is either the Clone of these stored values
        // or a new object holding just the id.
        SystemSettings.DeckLinkDeviceSettings defaults = SystemSettings.DeckLinkSettingsFor(persistentId, false);
        SystemSettings.DeckLinkDeviceSettings settings = defaults != null
            ? defaults.Clone()
            : new SystemSettings.DeckLinkDeviceSettings { persistentId = persistentId };
        DeckLinkDeviceRegistry.DeviceEntry device = DeckLinks.FindDevice(persistentId);
        if (device != null)
        {
            // Keeps the stored modeId only if the device lists it and OkFor accepts it; otherwise
            // it takes the device's default mode, or 0 when there is none. When the device is
            // absent the stored modeId is left as it is.
            DeckLinkDeviceRegistry.ModeEntry mode = settings.modeId != 0
                ? device.FindMode(settings.modeId)
                : null;
            if (mode == null || !mode.OkFor(settings))
                settings.modeId = (uint)(device.DefaultMode(settings)?.modeId ?? 0);
        }
        return ScreenDestination.DeckLink(persistentId, settings);
    }

    public void SetDeckLinkSettings(long persistentId, Action<SystemSettings.DeckLinkDeviceSettings> edit)
    {
        // The stored object is edited in place; previous is a snapshot taken before the edit for
        // rollback.
        SystemSettings.DeckLinkDeviceSettings settings = SystemSettings.DeckLinkSettingsFor(persistentId, true);
        SystemSettings.DeckLinkDeviceSettings previous = settings.Clone();
        edit(settings);
        // queueLength is held between max(1, device minQueueLength, or 1 if the device is unknown)
        // and 6. Example: minimum 3 turns 0 into 3 and 8 into 6.
        settings.queueLength = Mathf.Clamp(settings.queueLength,
            Mathf.Max(1, DeckLinks.FindDevice(persistentId)?.minQueueLength ?? 1), 6);
        settings.keyLevel = Mathf.Clamp(settings.keyLevel, 0, 255);
        // キーヤー使用時は 8bit YUV ('2vuy') を 8bit BGRA ('BGRA') に切り替える
        if (settings.keyer != 0 && settings.pixelFormat == 846624121u)
            settings.pixelFormat = 1111970369u;

        // Every output now on this device is reactivated with a destination rebuilt from the
        // edited settings; a single failed Activate marks the change as not applied.
        bool changeApplied = true;
        foreach (ScreenOutput output in new List<ScreenOutput>(outputs.Values))
        {
            ScreenDestination dest = output.ActiveDestination;
            if (dest.IsDeckLink && dest.deckLinkId == persistentId &&
                !Activate(output.screenGuid, DeckLinkDestinationFor(persistentId), interactive: false))
                changeApplied = false;
        }
        // On failure the edited entry in deckLinkDevices is replaced by the snapshot (appended if
        // it cannot be found), so the saved file matches the old values.
        if (!changeApplied)
        {
            // 保存値を戻してディスクに残る値とメモリ値を一致させる
            Debug.LogWarning("[DeckLink] 設定変更が通らなかったため保存値を元に戻します");
            List<SystemSettings.DeckLinkDeviceSettings> list = SystemSettings.Values.deckLinkDevices;
            int index = list.IndexOf(settings);
            if (index >= 0) list[index] = previous;
            else list.Add(previous);
        }
        // Saves and notifies on both success and rollback.
        SystemSettings.Save();
        OutputStateChanged?.Invoke();
    }

    /// <summary>
    /// True only when the display id or DeckLink id is in the latest lists; None and unknown types
    /// give false.
    /// </summary>
    private bool DestinationPresent(ScreenDestination dest)
    {
        switch (dest.type)
        {
            case ScreenDestinationType.Display:
                return FindById(dest.displayId) != null;
            case ScreenDestinationType.DeckLink:
                return DeckLinks.FindDevice(dest.deckLinkId) != null;
            default:
                return false;
        }
    }

    /// <summary>
    /// Builds a log label. Example: an unknown device and mode 42 give "DeckLink / 42"; a display
    /// with no entry gives "display 5".
    /// </summary>
    private static string DestinationLabel(ScreenDestination dest, DisplayEntry display)
    {
        if (dest.IsDeckLink)
        {
            DeckLinkDeviceRegistry.DeviceEntry device = instance?.DeckLinks.FindDevice(dest.deckLinkId);
            DeckLinkDeviceRegistry.ModeEntry mode = device?.FindMode(dest.deckLinkModeId);
            return (device?.Label ?? "DeckLink") + " / " + (mode?.name ?? dest.deckLinkModeId.ToString());
        }
        return display?.Label ?? $"display {dest.displayId}";
    }

    /// <summary>旧形式の記録端点（Master / Mapping / 未知）を現行の guid に寄せる。</summary>
    private static string MigrateEndpointRecord(string recorded)
    {
        // Maps the two legacy names to the built-in screen guids, keeps any other value and turns
        // null into "".
        switch (recorded)
        {
            case "Master": return "__screen_master__";
            case "Mapping": return "__screen_mapping__";
            default: return recorded ?? "";
        }
    }

    /// <summary>指定Screenが出力中か。</summary>
    public bool IsActive(string screenGuid) => screenGuid != null && outputs.TryGetValue(screenGuid, out ScreenOutput o) && o.Active;

    /// <summary>指定Screenの現在の出力先（出力中でなければ None）。</summary>
    public ScreenDestination ActiveDestination(string screenGuid)
    {
        ScreenOutput o;
        return screenGuid != null && outputs.TryGetValue(screenGuid, out o) ? o.ActiveDestination : ScreenDestination.None;
    }

    /// <summary>指定Screenの現在の出力ディスプレイID（出力中でなければ -1）。</summary>
    public int ActiveDisplayId(string screenGuid)
    {
        ScreenDestination dest = ActiveDestination(screenGuid);
        // DeckLink outputs also give -1, because only display destinations carry a display id.
        return dest.IsDisplay ? dest.displayId : -1;
    }

    public bool TryGetDeckLinkStats(string screenGuid,
        out DeckLinkOutputPlugin.Stats stats)
    {
        // stats stays default unless the Screen's transport is a DeckLinkScreenTransport and its
        // TryGetStats succeeds.
        stats = default;
        return screenGuid != null
            && outputs.TryGetValue(screenGuid, out ScreenOutput output)
            && output.transport is DeckLinkScreenTransport transport
            && transport.TryGetStats(out stats);
    }

    /// <summary>いずれかのScreenが出力中か。</summary>
    public bool AnyActive
    {
        get
        {
            foreach (var o in outputs.Values) if (o.Active) return true;
            return false;
        }
    }

    /// <summary>
    /// Adds an inactive entry for an unknown guid; Deactivate depends on this to store flags for
    /// Screens that never output.
    /// </summary>
    private ScreenOutput GetOrCreate(string screenGuid)
    {
        if (!outputs.TryGetValue(screenGuid, out ScreenOutput output))
        {
            output = new ScreenOutput { screenGuid = screenGuid };
            outputs[screenGuid] = output;
        }
        return output;
    }

    private static string ScreenLabel(string screenGuid)
    {
        ScreenData screen = SynapseMapperManager.instance?.FindScreen(screenGuid);
        // Falls back to the guid when there is no manager or no matching Screen.
        return screen != null ? screen.screenName : screenGuid;
    }

    public void RefreshDisplays()
    {
        int count = 0;
        // Only the count call is guarded. A missing plugin disables this component, so Update and
        // LateUpdate stop running and displays stays as it was.
        try
        {
            count = DisplayOutputPlugin.DO_GetDisplayCount();
        }
        catch (DllNotFoundException e)
        {
            Debug.LogError($"[DisplayOutput] SynapseDisplayOutプラグインが見つかりません: {e}");
            enabled = false;
            return;
        }

        var list = new List<DisplayEntry>(count);
        for (int i = 0; i < count; i++)
        {
            // A zero return skips that display, so index keeps the plugin's enumeration number and
            // can have gaps.
            if (DisplayOutputPlugin.DO_GetDisplayInfo(i, out DisplayOutputPlugin.DisplayInfo info) != 0)
            {
                list.Add(new DisplayEntry
                {
                    index = i,
                    id = info.id,
                    x = info.x,
                    y = info.y,
                    width = info.w,
                    height = info.h,
                    isPrimary = info.isPrimary != 0,
                    scale = info.scale,
                    name = DisplayOutputPlugin.GetDisplayName(i)
                });
            }
        }

        // The comparison depends on order: the same displays in a new order count as a change and
        // trigger Reapply.
        bool changed = list.Count != displays.Count;
        for (int i = 0; !changed && i < list.Count; i++)
            changed = !SameEntry(displays[i], list[i]);
        // displays is refilled in place, so the list Displays returns stays the same object.
        displays.Clear();
        displays.AddRange(list);
        if (!changed) return;

        // 割り当ての変化（増減・並び・解像度）に追従して各Screenのターゲットを引き直す。
        foreach (ScreenOutput output in outputs.Values)
        {
            // Called on every transport, open or closed, so targets follow moves, resizes and
            // reordering.
            output.transport?.Reapply();
        }
        DisplaysChanged?.Invoke();
    }

    /// <summary>
    /// scale is compared with exact float equality.
    /// </summary>
    private static bool SameEntry(DisplayEntry a, DisplayEntry b) =>
        a.id == b.id && a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height &&
        a.isPrimary == b.isPrimary && a.scale == b.scale && a.name == b.name;

    private DisplayEntry FindById(int displayId)
    {
        foreach (var d in displays) if (d.id == displayId) return d;
        return null;
    }

    /// <summary>後方互換: ディスプレイへ出力する。</summary>
    public bool Activate(string screenGuid, int displayId)
    {
        // Runs with interactive defaulting to true.
        return Activate(screenGuid, ScreenDestination.Display(displayId));
    }

    /// <summary>指定Screenを指定出力先へ出力する。出力中なら出力先だけ変更（別の出力先なら閉じて開く）。</summary>
    public bool Activate(string screenGuid, ScreenDestination destination, bool interactive = true)
    {
        // Check order: empty guid or None, plan, GPU present for displays, Screen existence (only
        // when a manager exists), then device presence after a fresh refresh. The first failure
        // returns false and changes nothing.
        if (string.IsNullOrEmpty(screenGuid) || destination.IsNone) return false;
        if (!DestinationAllowed(destination))
        {
            Debug.LogWarning("[DisplayOutput] DeckLink 出力は Studio プラン限定のため開始しません (" + ScreenLabel(screenGuid) + ")");
            if (interactive)
                StudioGate.ShowRequired(Loc.T("DeckLink output is available with the Studio plan."));
            return false;
        }

        if (destination.IsDisplay && DisplayOutputPlugin.DO_SupportsGpuPresent() == 0)
        {
            Debug.LogError("[DisplayOutput] GPU presentが利用できない環境のため出力できません");
            return false;
        }

        SynapseMapperManager manager = SynapseMapperManager.instance;
        ScreenData screen = manager?.FindScreen(screenGuid);
        if (manager != null && screen == null)
        {
            Debug.LogWarning("[DisplayOutput] Screen が見つかりません (guid=" + screenGuid + ")");
            return false;
        }

        DisplayEntry display = null;
        if (destination.IsDisplay)
        {
            // Refreshing here checks the id against the current layout and may raise
            // DisplaysChanged.
            RefreshDisplays();
            display = FindById(destination.displayId);
            if (display == null)
            {
                Debug.LogWarning($"[DisplayOutput] ディスプレイが見つかりません (id={destination.displayId})");
                return false;
            }
        }
        else
        {
            DeckLinks.Refresh();
            if (DeckLinks.FindDevice(destination.deckLinkId) == null)
            {
                Debug.LogWarning($"[DisplayOutput] DeckLink デバイスが見つかりません (id={destination.deckLinkId})");
                return false;
            }
        }

        ScreenOutput output = GetOrCreate(screenGuid);

        // DeckLink の出力先を別Screenが使用中なら、そのセッションを引き継ぐ。
        bool reuseSession = destination.IsDeckLink && FindOtherOwner(output, destination) != null;

        // 出力中で同じ種類のトランスポートなら、閉じずに出力先だけ移す。
        if (output.Active && TransportMatches(output.transport, destination) && !reuseSession)
        {
            if (!output.transport.Move(destination)) return false;
            // Conflicts are stopped only after the move succeeds.
            DeactivateConflicting(output, destination, interactive);

            output.lastDestination = destination;
            lastActiveOutput = output;
            ClearResumePending(output, destination); // 今の出力先への切替で「解除」が上書きされる
            SaveOutputIntent(screenGuid, destination);
            OutputStateChanged?.Invoke();
            return true;
        }

        // DeckLinkは同じ出力先のセッションを別Screenへ渡せる。
        if (destination.IsDeckLink)
        {
            // The owner is the first other active output on the same target. If this Screen has a
            // transport that differs, it is closed and disposed, then the owner's open session is
            // moved over and the owner's reference cleared. The owner becomes inactive without
            // Close, so the device session keeps running.
            ScreenOutput owner = FindOtherOwner(output, destination);
            if (owner != null)
            {
                Debug.Log("[DisplayOutput] " + ScreenLabel(owner.screenGuid) + " → " + ScreenLabel(screenGuid) + " へ DeckLink セッションを引き継ぎ");
                if (output.transport != null && output.transport != owner.transport)
                {
                    DeactivateCore(output);
                    output.transport.Dispose();
                }
                output.transport = owner.transport;
                owner.transport = null;
                OutputStateChanged?.Invoke();
            }

            // After a takeover Active depends on the inherited transport being open; Move then
            // applies this destination (for example, new settings) to the running session.
            if (output.Active)
            {
                if (!output.transport.Move(destination)) return false;
                DeactivateConflicting(output, destination, interactive);

                output.lastDestination = destination;
                lastActiveOutput = output;
                ClearResumePending(output, destination);
                SaveOutputIntent(screenGuid, destination);
                OutputStateChanged?.Invoke();
                return true;
            }
        }

        // 開けるトランスポートを先に作り、成功してから既存のアクティブを止めて入れ替える。
        bool replacing = output.transport != null && !TransportMatches(output.transport, destination);
        // An idle transport of the same kind is reused rather than recreated.
        IScreenTransport transport = (output.transport == null || replacing)
            ? CreateTransport(destination, ScreenLabel(screenGuid))
            : output.transport;
        if (!transport.Open(destination))
        {
            // Only a newly created transport is disposed on failure; a reused one is kept.
            if (transport != output.transport) transport.Dispose();
            return false;
        }
        if (replacing)
        {
            DeactivateCore(output);
            output.transport.Dispose();
        }
        output.transport = transport;
        // Runs after the new output is open, so a failed start never stops other Screens.
        DeactivateConflicting(output, destination, interactive);

        output.lastDestination = destination;
        lastActiveOutput = output;
        ClearResumePending(output, destination); // 今の出力先への出力再開で「解除」が上書きされる
        SaveOutputIntent(screenGuid, destination);
        Debug.Log("[DisplayOutput] " + ScreenLabel(screenGuid) + " → " + DestinationLabel(destination, display));
        OutputStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Returns the first other active output whose current destination SameTarget matches, or null.
    /// </summary>
    private ScreenOutput FindOtherOwner(ScreenOutput self, ScreenDestination destination)
    {
        foreach (ScreenOutput output in outputs.Values)
        {
            if (output == self || !output.Active) continue;
            if (output.ActiveDestination.SameTarget(destination)) return output;
        }
        return null;
    }

    private static bool TransportMatches(IScreenTransport transport, ScreenDestination destination)
    {
        return destination.IsDeckLink
            ? transport is DeckLinkScreenTransport
            : transport is DisplayScreenTransport;
    }

    private static IScreenTransport CreateTransport(ScreenDestination destination, string label)
    {
        return destination.IsDeckLink
            ? new DeckLinkScreenTransport(label)
            : new DisplayScreenTransport(label);
    }

    /// <summary>無料は同時に1つだけ出力するため、新規出力は前の出力を止める（Studio は競合する場合のみ止める）。</summary>
    private void DeactivateConflicting(ScreenOutput keep, ScreenDestination destination, bool interactive)
    {
        bool studio = LicenseManager.HasStudio;
        bool stopped = false;
        foreach (ScreenOutput other in outputs.Values)
        {
            if (other == keep || !other.Active) continue;
            if (studio && !other.ActiveDestination.SameTarget(destination)) continue;
            DeactivateCore(other);
            stopped = true;
        }
        if (stopped && !studio && interactive)
            StudioGate.ShowRequired(Loc.T("Outputting several Screens at the same time is available with the Studio plan.\nThe previous output has been replaced."));
    }

    /// <summary>指定Screenの出力を停止する。</summary>
    public void Deactivate(string screenGuid)
    {
        if (string.IsNullOrEmpty(screenGuid)) return;
        ScreenOutput output = GetOrCreate(screenGuid);
        // An explicit stop clears the reconnect resume and removes the saved record, so neither a
        // reconnect nor the next launch brings it back; toggledOff is left to the caller.
        output.resumeOnReconnect = false;
        ForgetOutputIntent(screenGuid);
        DeactivateCore(output);
    }

    /// <summary>全出力を停止する（全画面プロジェクション解除など）。</summary>
    public void DeactivateAll()
    {
        // toggledOff records which outputs were running before the stop, and Deactivate keeps it,
        // so Cmd/Ctrl+T can later resume exactly those. A copy is iterated while outputs change
        // state.
        foreach (ScreenOutput output in new List<ScreenOutput>(outputs.Values))
        {
            output.toggledOff = output.Active;
            Deactivate(output.screenGuid);
        }
    }

    private void ClearResumePending(ScreenOutput activated, ScreenDestination destination)
    {
        // The free plan clears both flags on every output. Studio clears them only on the
        // activated output and on outputs whose last destination overlaps the new one.
        bool studio = LicenseManager.HasStudio;
        foreach (ScreenOutput o in outputs.Values)
        {
            // Studio は今の出力と出力先が重なる記録だけ、無料は全記録を対象にする
            if (!studio || o == activated || o.lastDestination.SameTarget(destination))
            {
                o.resumeOnReconnect = false; // 切断→ユーザーの停止→再接続で再開する誤挙動を防ぐ
                o.toggledOff = false;        // ユーザーが別の操作で出力し直した
            }
        }
        // 起動時復帰も同じく上書き（アクティブ→解除→起動のとき復帰時に勝手に出ない）
        pendingRestores.RemoveAll(p => !studio || p.screenGuid == activated.screenGuid
                                         || p.destination.SameTarget(destination));
    }

    private void DeactivateCore(ScreenOutput output)
    {
        // A no-op when already inactive, so there is no duplicate event. The transport is closed
        // but kept for reuse, and lastDestination stays for resumes.
        if (!output.Active) return;
        output.transport.Close();
        Debug.Log("[DisplayOutput] " + ScreenLabel(output.screenGuid) + " 出力停止");
        OutputStateChanged?.Invoke();
    }

    // ── ショートカット / 自動復帰 ────────────────────────────────

    // 出力先の記録（Window Manager IDisplayOutputHost の displayOutRecords /
    // displayOutEndpoint 相当）。記録は最近出力した順（最後が最新）で保持する。
    private static void SaveOutputIntent(string screenGuid, ScreenDestination dest)
    {
        // Migration runs first so the legacy value cannot be added again later as a newer record.
        SystemSettings.Data settings = SystemSettings.Values;
        MigrateOutputRecords(settings);
        List<SystemSettings.DisplayOutRecord> records = settings.displayOutRecords;
        int destinationType = (int)dest.type;
        // Each guid has at most one record.
        SystemSettings.DisplayOutRecord existing = records.Find(r => r.screenGuid == screenGuid);
        if (existing != null
            && records.IndexOf(existing) == records.Count - 1
            && existing.destinationType == destinationType
            && existing.displayId == dest.displayId
            && existing.deckLinkId == dest.deckLinkId)
            return; // アクティブ切替以外では並びは動かさないので、変化なしならディスク書きを省く
        // Example: records [A, B] and activating A give [B, A] with A's destination updated; B
        // stays saved but A becomes the one mirrored and restored first.
        if (existing == null) existing = new SystemSettings.DisplayOutRecord { screenGuid = screenGuid };
        else records.Remove(existing);
        existing.destinationType = destinationType;
        existing.displayId = dest.displayId;
        existing.deckLinkId = dest.deckLinkId;
        records.Add(existing);
        MirrorLatestRecord(settings);
        SystemSettings.Save();
    }

    private static void ForgetOutputIntent(string screenGuid)
    {
        SystemSettings.Data settings = SystemSettings.Values;
        MigrateOutputRecords(settings);
        // Returns without saving when no record matched.
        if (settings.displayOutRecords.RemoveAll(r => r.screenGuid == screenGuid) == 0) return;
        MirrorLatestRecord(settings);
        SystemSettings.Save();
    }

    /// <summary>記録の最後（最新アクティブ）を旧フィールドへ二重書きする（下位互換）。</summary>
    private static void MirrorLatestRecord(SystemSettings.Data settings)
    {
        List<SystemSettings.DisplayOutRecord> records = settings.displayOutRecords;
        // When the list is empty the legacy fields are reset to "", Display, 0 and 0.
        SystemSettings.DisplayOutRecord latest = records.Count > 0 ? records[records.Count - 1] : null;
        settings.displayOutEndpoint = latest?.screenGuid ?? "";
        settings.displayOutDestinationType = latest?.destinationType ?? (int)ScreenDestinationType.Display;
        settings.displayOutDisplayId = latest?.displayId ?? 0;
        settings.displayOutDeckLinkId = latest?.deckLinkId ?? 0L;
    }

    private static void MigrateOutputRecords(SystemSettings.Data settings)
    {
        // An empty legacy endpoint means there is nothing to migrate.
        string legacyGuid = MigrateEndpointRecord(settings.displayOutEndpoint);
        if (string.IsNullOrEmpty(legacyGuid)) return;
        List<SystemSettings.DisplayOutRecord> records = settings.displayOutRecords;
        SystemSettings.DisplayOutRecord latest =
            records.Count > 0 ? records[records.Count - 1] : null;
        // Returns early when the newest record already matches the legacy fields, so repeated
        // calls do not write to disk.
        if (latest != null && latest.screenGuid == legacyGuid
            && latest.destinationType == settings.displayOutDestinationType
            && latest.displayId == settings.displayOutDisplayId
            && latest.deckLinkId == settings.displayOutDeckLinkId) return;
        // Moves or adds the legacy entry as the newest record and rewrites the endpoint to its
        // guid form, for example "Master" to "__screen_master__".
        SystemSettings.DisplayOutRecord rec =
            records.Find(r => r.screenGuid == legacyGuid);
        if (rec == null) rec = new SystemSettings.DisplayOutRecord { screenGuid = legacyGuid };
        else records.Remove(rec);
        rec.destinationType = settings.displayOutDestinationType;
        rec.displayId = settings.displayOutDisplayId;
        rec.deckLinkId = settings.displayOutDeckLinkId;
        records.Add(rec);
        settings.displayOutEndpoint = legacyGuid;
        SystemSettings.Save();
    }

    // ── Update / LateUpdate: キー入力 ＋ ポーリング ───────────────

    private void Update()
    {
        // ネイティブプラグインのキーハンドラ（Window Manager の ApplyKeyDown と同じ契約）。
        foreach (ScreenOutput output in new List<ScreenOutput>(outputs.Values))
        {
            // Each transport reports its own exit key. toggledOff is set after Deactivate so
            // Cmd/Ctrl+T can resume that output.
            if (output.Active && output.transport.ConsumeExitShortcut())
            {
                Deactivate(output.screenGuid);
                output.toggledOff = true;
            }
        }

        // Cmd/Ctrl+T: 出力中の全停止。全停止後は、無料なら直近の出力を再開し、Studioなら止めた分だけ再開。
        bool cmd = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        // Responds only on the frame T goes down while Command or Control is held.
        if (!(cmd || ctrl) || !Input.GetKeyDown(KeyCode.T)) return;
        // When anything is active the toggle only stops everything; a resume needs a second press.
        if (AnyActive)
        {
            DeactivateAll();
            return;
        }
        // Studio reactivates every stopped output whose last destination is present. Activate
        // clears toggledOff on success, so a second press does not repeat it.
        if (LicenseManager.HasStudio)
        {
            foreach (ScreenOutput o in new List<ScreenOutput>(outputs.Values))
            {
                if (o.toggledOff && DestinationPresent(o.lastDestination))
                    Activate(o.screenGuid, o.lastDestination);
            }
        }
        else if (lastActiveOutput != null && DestinationPresent(lastActiveOutput.lastDestination))
        {
            Activate(lastActiveOutput.screenGuid, lastActiveOutput.lastDestination);
        }
    }

    private void LateUpdate()
    {
        pollAccum += Time.unscaledDeltaTime;
        if (pollAccum < DisplayPollIntervalSec) return;
        pollAccum = 0f;

        RefreshDisplays();
        // Refresh's return value is treated as a change in the device list; display changes
        // already raised the event inside RefreshDisplays.
        if (DeckLinks.Refresh())
            DisplaysChanged?.Invoke();
        TryPendingRestore();
        // 出力中ディスプレイの切断→再接続
        foreach (ScreenOutput output in new List<ScreenOutput>(outputs.Values))
        {
            // Runs before the resume check, so an output lost on this poll is not restarted in the
            // same pass.
            DeactivateIfDisplayLost(output);
            ResumeIfReconnected(output);
        }
    }
    private const float PendingRestoreTimeoutSec = 30f;

    // ── プレゼンテーション ──

    // フレーム終端で各出力へ現在の映像を転送する。
    private IEnumerator PresentLoop()
    {
        // One WaitForEndOfFrame instance is reused for the whole loop.
        var endOfFrame = new WaitForEndOfFrame();
        while (true)
        {
            yield return endOfFrame;
            // Runs every frame after rendering; Present skips inactive outputs.
            foreach (ScreenOutput output in outputs.Values)
                Present(output);
        }
    }

    // 切断で出力停止 → 再接続時に自動で出力再開（Window Manager の _displayOutResumeOnReconnect 相当）。
    private void DeactivateIfDisplayLost(ScreenOutput output)
    {
        if (output.Active && !DestinationPresent(output.ActiveDestination))
        {
            Debug.LogWarning("[DisplayOutput] " + ScreenLabel(output.screenGuid) + " の出力先が切断されたため停止します（再接続で自動復帰）");
            // Set before stopping, and lastDestination is kept, so ResumeIfReconnected can restart
            // the same target once it is back.
            output.resumeOnReconnect = true;
            DeactivateCore(output);
        }
    }

    private void ResumeIfReconnected(ScreenOutput output)
    {
        // Runs only for outputs stopped by a lost destination that are not active again.
        if (!output.resumeOnReconnect || output.Active) return;
        if (!DestinationPresent(output.lastDestination)) return; // まだ切断中
        if (!DestinationAllowed(output.lastDestination))
        {
            output.resumeOnReconnect = false; // プラン変更で対象外になった分は、再接続のたびに通知が出ないよう解除
            return;
        }
        // Non-interactive, so a reconnect never opens a plan dialog; if the attempt fails the flag
        // stays and the next poll tries again.
        if (Activate(output.screenGuid, output.lastDestination, interactive: false))
            Debug.Log("[DisplayOutput] " + ScreenLabel(output.screenGuid) + " 出力先の再接続を検知したため出力を再開しました");
    }

    /// <summary>
    /// With a manager the resolved texture is cast with as, so a result that is not a RenderTexture
    /// becomes null and Present falls back to black.
    /// </summary>
    private RenderTexture SourceFor(ScreenOutput output)
    {
        SynapseMapperManager manager = SynapseMapperManager.instance;
        if (manager != null)
        {
            return manager.ResolveScreenTexture(manager.FindScreen(output.screenGuid), out _) as RenderTexture;
        }
        // Without a manager only the master guid gets a texture, taken from masterOutput.
        return output.screenGuid == "__screen_master__" && masterOutput != null
            ? masterOutput.MasterRenderTexture
            : null;
    }

    private void Present(ScreenOutput output)
    {
        if (!output.Active) return;
        // Sends a frame every frame even when no source resolves, so an active output shows black.
        output.transport.Present(SourceFor(output) ?? BlackTexture());
    }

    /// <summary>出力ソースが未取得のときの黒フレーム（常時転送中の無効出力を黒く保つ）。</summary>
    private RenderTexture blackTexture;

    private RenderTexture BlackTexture()
    {
        if (blackTexture != null) return blackTexture;
        // Created once as an 8×8 ARGB32 texture with no depth, cleared once to black and cached;
        // the previous active render target is restored afterwards.
        blackTexture = new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32) { name = "DisplayOutputBlack" };
        blackTexture.Create();
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = blackTexture;
        GL.Clear(false, true, Color.black);
        RenderTexture.active = prev;
        return blackTexture;
    }

    private void OnDestroy()
    {
        // Clearing instance only when it is this object keeps a destroyed duplicate from unsetting
        // the real singleton.
        if (instance == this) instance = null;
        // Every transport is closed, then disposed.
        foreach (ScreenOutput output in outputs.Values)
        {
            DeactivateCore(output);
            output.transport?.Dispose();
        }
        outputs.Clear();
        if (blackTexture != null)
        {
            blackTexture.Release();
            Destroy(blackTexture);
            blackTexture = null;
        }
    }

    /// <summary>
    /// One enumerated display; id is the key used for lookup and for saved records, and index is
    /// the plugin's enumeration position.
    /// </summary>
    public class DisplayEntry
    {
        public int index;
        public int id;
        public int x;
        public int y;
        public int width;
        public int height;
        public bool isPrimary;
        public float scale;
        public string name;
        /// <summary>
        /// Example: index 0, name "Main", 1920×1080 and primary gives "1: Main (1920×1080) ●".
        /// </summary>
        public string Label => $"{index + 1}: {name} ({width}×{height}){(isPrimary ? " ●" : "")}";
    }

    /// <summary>Screenごとの状態: 出力先のトランスポート・抑止事情・復帰記録。</summary>
    private class ScreenOutput
    {
        internal string screenGuid;
        /// <summary>現在アクティブな出力の経路（出力中はこれと出力先がアクティブ状態）。</summary>
        internal IScreenTransport transport;
        internal bool resumeOnReconnect; // 切断で止めた時のみ true: 復帰で自動再開する
        internal bool toggledOff;        // 全停止・終了ショートカットで止めた時に true: 再開ショートカットで再開する
        /// <summary>
        /// A transport can exist while closed, so a non-null transport alone does not mean output
        /// is running.
        /// </summary>
        internal bool Active => transport != null && transport.IsOpen;
        internal ScreenDestination ActiveDestination => Active ? transport.Destination : ScreenDestination.None;
        /// <summary>
        /// Survives deactivation and is used for reconnect resumes and shortcut resumes.
        /// </summary>
        internal ScreenDestination lastDestination = ScreenDestination.None; // 直近の出力先（復帰・ショートカットでの再開に使用）
    }

    /// <summary>
    /// Startup restore entry: the Screen guid and the destination rebuilt from its record.
    /// </summary>
    private struct PendingRestore
    {
        internal string screenGuid;
        internal ScreenDestination destination;
    }
}
}
