/*
 * Hosts a UI Toolkit panel of draggable boxes, each wrapping one module's control UI, in an
 * absolutely positioned content area. Below the content area is a footer with an add button and a
 * lock toggle. moduleControls maps each module to its boxes, and the add, remove and load methods
 * keep that map in step with the content area's children. SerializeState and
 * CaptureModulePositions read box positions back through the same map. A banner offers conversion
 * into a widget panel: it serializes the state, builds one NodeView widget per distinct module
 * GUID, closes the enclosing Window and hands the data to the manager. The lock flag lives on the
 * panel and is pushed to every box, and a locked box ignores drag starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
  /// <summary>
  /// A column-laid element placed somewhere under a Window. GetWindow finds that Window by walking
  /// up the ancestors, and convert, serialize and load all depend on it.
  /// </summary>
  public class ControlPanel : VisualElement
  {
    /// <summary>
    /// Parent of every DraggableControl the panel creates. ToggleLock walks its direct children, so
    /// boxes must be added here and nowhere deeper.
    /// </summary>
    private VisualElement contentArea;
    private Button lockButton;
    /// <summary>
    /// Panel-wide lock flag. New boxes copy it at creation, ToggleLock pushes it to existing ones,
    /// and SerializeState stores it.
    /// </summary>
    private bool isLocked = false;
    /// <summary>
    /// Starts as a fresh GUID in "N" form, which is 32 hex digits with no hyphens. LoadState does
    /// not overwrite it, so only the setter replaces it.
    /// </summary>
    public string PanelID { get; set; }

    /// <summary>
    /// One module may own several boxes when it is added more than once, so each value is a list.
    /// RemoveControl drops a key as soon as its list empties.
    /// </summary>
    private Dictionary<Module, List<DraggableControl>> moduleControls = new Dictionary<Module, List<DraggableControl>>();

    public ControlPanel()
    {
      PanelID = System.Guid.NewGuid().ToString("N");
      
      GraphHistory.TrackEditSurface(this);

      style.flexGrow = 1;
      style.flexDirection = FlexDirection.Column;
      style.backgroundColor = Theme.Background;

      // BuildUI adds the banner, then the content area, then the footer. Because the panel is a
      // flex column, that order puts the banner at the top and the footer at the bottom.
      BuildUI();
    }

    private void BuildUI()
    {
      BuildLegacyBanner();

      contentArea = new VisualElement();
      contentArea.style.flexGrow = 1;
      // Relative positioning makes this element the containing block for the absolutely positioned
      // boxes. Their left/top values, which are saved and restored, are therefore measured from
      // its padded corner.
      contentArea.style.position = Position.Relative;
      contentArea.style.backgroundColor = Theme.Background;
      contentArea.style.paddingTop = 8;
      contentArea.style.paddingLeft = 8;
      contentArea.style.paddingRight = 8;
      contentArea.style.paddingBottom = 8;
      Add(contentArea);

      // The footer row uses space-between, with a growing add button on the left and a fixed 48 px
      // lock button on the right.
      var footer = new VisualElement();
      footer.AddToClassList("window-resize-handle");
      footer.style.flexDirection = FlexDirection.Row;
      footer.style.height = 48;
      footer.style.paddingLeft = 16;
      footer.style.paddingRight = 16;
      footer.style.alignItems = Align.Center;
      footer.style.justifyContent = Justify.SpaceBetween;
      footer.style.backgroundColor = Theme.Surface;
      footer.style.borderTopWidth = 1;
      footer.style.borderTopColor = Theme.Border;

      var addButton = CreateStyledButton("+ Add Control", ShowNodeSelector, true);
      addButton.style.flexGrow = 1;
      addButton.style.marginRight = 8;
      footer.Add(addButton);

      // The glyph starts unlocked to match isLocked = false. ToggleLock and LoadState rewrite it
      // whenever the flag changes.
      lockButton = new Button(ToggleLock) { text = "🔓" };
      lockButton.style.width = 48;
      lockButton.style.height = 32;
      lockButton.style.backgroundColor = Theme.SurfaceLight;
      lockButton.style.color = Theme.TextPrimary;
      // The chained assignment gives all four corners a radius of 4. The border widths below are
      // zeroed the same way.
      lockButton.style.borderTopLeftRadius = 
      lockButton.style.borderTopRightRadius = 
      lockButton.style.borderBottomLeftRadius = 
      lockButton.style.borderBottomRightRadius = 4;
      lockButton.style.borderTopWidth = 
      lockButton.style.borderBottomWidth = 
      lockButton.style.borderLeftWidth = 
      lockButton.style.borderRightWidth = 0;
      lockButton.style.unityFontStyleAndWeight = FontStyle.Bold;
      lockButton.style.fontSize = 12;

      // Named handlers rather than lambdas, because they read isLocked at event time, so the hover
      // colour follows the current lock state.
      lockButton.RegisterCallback<MouseEnterEvent>(OnLockButtonEnter);
      lockButton.RegisterCallback<MouseLeaveEvent>(OnLockButtonLeave);

      footer.Add(lockButton);
      Add(footer);
    }

    /// <summary>
    /// レガシーのControlPanelは次世代のWidget Panelに置き換えられつつある。
    /// 編集していたパネルがレガシーと分かった時点で、利用者を案内する（Q3-C）。
    /// </summary>
    private void BuildLegacyBanner()
    {
      var banner = new VisualElement();
      banner.style.flexDirection = FlexDirection.Row;
      banner.style.alignItems = Align.Center;
      banner.style.paddingTop = banner.style.paddingBottom = 6;
      banner.style.paddingLeft = banner.style.paddingRight = 16;
      banner.style.backgroundColor = new Color(0.30f, 0.24f, 0.07f); // 注意色（暗い黄土色）。Theme未定義の個別色
      banner.style.borderBottomWidth = 1;
      banner.style.borderBottomColor = Theme.Border;

      var label = new Label("Legacy panel — Widget Panel is the successor.");
      label.style.flexGrow = 1;
      label.style.fontSize = 11;
      label.style.color = Theme.TextPrimary;
      banner.Add(label);

      // Clicking runs ConvertToWidgetPanel, which closes the window this panel lives in.
      var convertButton = CreateStyledButton("Convert to Widget Panel", ConvertToWidgetPanel, true);
      convertButton.style.height = 24;
      convertButton.style.fontSize = 11;
      banner.Add(convertButton);

      Add(banner);
    }

    /// <summary>
    /// この Control Panel の内容を Widget Panel に変換する（Q3-C の「Convert」）。
    /// 各コントロールが参照しているノードごとに NodeView ウィジェットを作り、
    /// 位置をそのまま引き継ぐ。変換後はこのウィンドウを閉じる。
    /// </summary>
    private void ConvertToWidgetPanel()
    {
      // The conversion needs both the manager and the enclosing Window. If either is missing it
      // logs an error and returns before anything is changed.
      var manager = EdgeManager.instance?.WidgetPanelManager;
      if (manager == null)
      {
        Debug.LogError("[ControlPanel] WidgetPanelManager が見つからないため変換できません");
        return;
      }

      var window = GetWindow();
      if (window == null)
      {
        Debug.LogError("[ControlPanel] Windowが見つからないため変換できません");
        return;
      }

      // The state is captured while the window is still open, because control positions come from
      // the live boxes' resolvedStyle. The later close does not affect the data already collected.
      var state = SerializeState();

      var panelData = new WidgetPanelData
      {
        panelID = System.Guid.NewGuid().ToString("N"),
        windowData = state.windowData, // ウィンドウの位置・サイズは引き継ぐ
      };

      // seen deduplicates by module GUID, and skipped counts the dropped controls. For example,
      // with controls for GUIDs A, A and B, where B already has a NodeView elsewhere, one widget
      // is made for A and skipped ends at 2.
      var seen = new HashSet<string>();
      int skipped = 0;

      foreach (var control in state.controls)
      {
        // 同一ノードのコントロールが複数あってもNode Viewは1つ
        // 既にどこかのウィジェット（通常のパネルを含む）で開いているなら重複させない
        if (!seen.Add(control.moduleGUID) || WidgetPanel.FindNodeViewOwner(control.moduleGUID) != null)
        {
          skipped++;
          continue;
        }
        // Each widget keeps the box's left/top within the content area as its position.
        var widget = PanelWidgetFactory.CreateUnboundData("NodeView", new Vector2(control.positionX, control.positionY));
        widget.moduleGUID = control.moduleGUID;
        panelData.widgets.Add(widget);
      }

      // The old window is closed first, and then a new panel is created from panelData. The
      // warning about skipped controls comes last, after the new panel already exists.
      window.CloseFromCode();
      manager.CreateFromData(panelData);

      if (skipped > 0)
        Debug.LogWarning($"[ControlPanel] {skipped}件は既にNode Viewが存在する（または重複）ため変換をスキップしました");
    }

    /// <summary>
    /// Builds the footer and banner buttons. Primary buttons use the accent colours and others use
    /// the surface colours, and the hover lambdas capture isPrimary to pick the matching pair.
    /// </summary>
    private Button CreateStyledButton(string text, Action onClick, bool isPrimary = false)
    {
      var button = new Button(onClick) { text = text };
      button.style.height = 32;
      button.style.paddingLeft = 16;
      button.style.paddingRight = 16;
      button.style.backgroundColor = isPrimary ? Theme.Accent : Theme.SurfaceLight;
      button.style.color = Theme.TextPrimary;
      button.style.borderTopLeftRadius = 
      button.style.borderTopRightRadius = 
      button.style.borderBottomLeftRadius = 
      button.style.borderBottomRightRadius = 4;
      button.style.borderTopWidth = 
      button.style.borderBottomWidth = 
      button.style.borderLeftWidth = 
      button.style.borderRightWidth = 0;
      button.style.unityFontStyleAndWeight = FontStyle.Bold;
      button.style.fontSize = 12;

      button.RegisterCallback<MouseEnterEvent>((evt) =>
          button.style.backgroundColor = isPrimary ? Theme.AccentHover : Theme.SurfaceHover);
      button.RegisterCallback<MouseLeaveEvent>((evt) =>
          button.style.backgroundColor = isPrimary ? Theme.Accent : Theme.SurfaceLight);

      return button;
    }

    /// <summary>
    /// A fixed palette of RGB values in the 0–1 range used by the panel chrome. The dialog and box
    /// classes below repeat the same values as literals.
    /// </summary>
    private static class Theme
    {
      public static readonly Color Background = new Color(0.082f, 0.082f, 0.082f);
      public static readonly Color Surface = new Color(0.11f, 0.11f, 0.11f);
      public static readonly Color SurfaceLight = new Color(0.15f, 0.15f, 0.15f);
      public static readonly Color SurfaceHover = new Color(0.20f, 0.20f, 0.20f);

      public static readonly Color Accent = new Color(0.8f, 0.2f, 0.5f, 1f);
      public static readonly Color AccentHover = new Color(0.9f, 0.3f, 0.6f, 1f);

      public static readonly Color TextPrimary = new Color(0.9f, 0.9f, 0.9f);
      public static readonly Color TextSecondary = new Color(0.6f, 0.6f, 0.6f);
      public static readonly Color TextMuted = new Color(0.4f, 0.4f, 0.4f);

      public static readonly Color Border = new Color(0.2f, 0.2f, 0.2f);
      public static readonly Color BorderLight = new Color(0.25f, 0.25f, 0.25f);
      public static readonly Color Overlay = new Color(0f, 0f, 0f, 0.7f);

      public const float BorderRadius = 6f;
      public const float BorderRadiusSmall = 4f;
      public const float Spacing = 8f;
      public const float SpacingLarge = 16f;
    }

    /// <summary>
    /// Flips the flag, refreshes the glyph and resting colour, and then pushes the new state to
    /// every box. A box that is mid-drag is not stopped, because SetLocked only affects the next
    /// pointer press.
    /// </summary>
    private void ToggleLock()
    {
      isLocked = !isLocked;
      lockButton.text = isLocked ? "🔒" : "🔓";
      lockButton.style.backgroundColor = isLocked ? Theme.Accent : Theme.SurfaceLight;

      lockButton.UnregisterCallback<MouseEnterEvent>(OnLockButtonEnter);
      lockButton.UnregisterCallback<MouseLeaveEvent>(OnLockButtonLeave);
      lockButton.RegisterCallback<MouseEnterEvent>(OnLockButtonEnter);
      lockButton.RegisterCallback<MouseLeaveEvent>(OnLockButtonLeave);

      // Children() yields only direct children. That reaches every box, since AddModule and
      // AddModuleAtPosition both add boxes straight to contentArea.
      foreach (var child in contentArea.Children())
      {
        if (child is DraggableControl dc)
        {
          dc.SetLocked(isLocked);
        }
      }
    }

    private void OnLockButtonEnter(MouseEnterEvent evt)
    {
      lockButton.style.backgroundColor = isLocked ? Theme.AccentHover : Theme.SurfaceHover;
    }

    private void OnLockButtonLeave(MouseLeaveEvent evt)
    {
      lockButton.style.backgroundColor = isLocked ? Theme.Accent : Theme.SurfaceLight;
    }

    /// <summary>
    /// Wraps the module's control UI in a new box at the constructor's default spot (10, 10). A
    /// module with no control UI only logs a warning, and the map is not touched.
    /// </summary>
    public void AddModule(Module module)
    {
      Debug.Log($"[ControlPanel] AddModule: {module.NodeTitle}");

      VisualElement controlUI = module.CreateControlUI();
      if (controlUI == null)
      {
        Debug.LogWarning($"{module.NodeTitle} has no control UI");
        return;
      }

      // The user label wins when it is non-empty. For example, NodeTitle "Filter" with UserLabel
      // "Lead" shows "Lead", and an empty label shows "Filter".
      string displayTitle = string.IsNullOrEmpty(module.UserLabel) ? module.NodeTitle : module.UserLabel;

      var draggableControl = new DraggableControl(controlUI, displayTitle);
      draggableControl.SetLocked(isLocked);
      contentArea.Add(draggableControl);

      // The list is created on first use, so adding the same module twice gives two boxes under
      // one key.
      if (!moduleControls.ContainsKey(module))
        moduleControls[module] = new List<DraggableControl>();
      moduleControls[module].Add(draggableControl);

      // Each call adds another pair of handlers, so a module with two boxes receives two label and
      // two destroy subscriptions.
      module.OnLabelChanged += () => UpdateModuleTitle(module);
      module.OnModuleDestroyed += RemoveModule;
    }

    /// <summary>
    /// モジュールのコントロールUIの現在位置を、追加したインスタンスの数の順で返す
    /// （Merge-2-B-2: 種類が「モジュール」のパネルを複製するとき、各制御ウィンドウの位置を引き継ぐ）
    /// </summary>
    public List<Vector2> CaptureModulePositions(Module module)
    {
      // Returns positions in the order the boxes sit in the module's list, which is insertion
      // order minus removals. A null or unknown module yields an empty list.
      var positions = new List<Vector2>();
      if (module != null && moduleControls.TryGetValue(module, out var controls))
      {
        foreach (var control in controls)
          positions.Add(new Vector2(control.resolvedStyle.left, control.resolvedStyle.top));
      }
      return positions;
    }

    /// <summary>
    /// 指定した位置にモジュールのコントロールUIを追加する（パネル複製の位置引き継ぎ用）
    /// </summary>
    public void AddModuleAt(Module module, Vector2 position)
    {
      // Forwards to the same routine LoadState uses, so a box placed here gets the deferred
      // positioning and the panel's current lock state.
      AddModuleAtPosition(module, position.x, position.y);
    }

    /// <summary>
    /// 指定したモジュールがこのパネルでコントロールUIを持っているか
    /// </summary>
    public bool HasControlsFor(Module module)
    {
      // This is true only while the module still has at least one box, because RemoveControl
      // deletes the key when its list empties.
      return module != null && moduleControls.ContainsKey(module);
    }

    /// <summary>
    /// Unlinks one box from the map without touching the visual tree, which the caller handles. It
    /// stops at the first list that held the box, and it does nothing if no list holds it.
    /// </summary>
    private void RemoveControl(DraggableControl control)
    {
      foreach (var kvp in moduleControls)
      {
        if (kvp.Value.Remove(control))
        {
          if (kvp.Value.Count == 0)
            moduleControls.Remove(kvp.Key);
          return;
        }
      }
    }

    /// <summary>
    /// Detaches every box the module owns from the view and forgets the module. A null module is
    /// ignored, and a module with no boxes only has its handlers detached.
    /// </summary>
    public void RemoveModule(Module module)
    {
      if (module == null)
        return;

      if (moduleControls.TryGetValue(module, out var controls))
      {
        foreach (var control in controls)
        {
          control.RemoveFromHierarchy();
        }
        moduleControls.Remove(module);
        Debug.Log($"[ControlPanel] Removed controls for: {module.NodeTitle}");
      }

      module.OnLabelChanged -= () => UpdateModuleTitle(module);
      module.OnModuleDestroyed -= RemoveModule;
    }

    /// <summary>
    /// Recomputes the title with the same label-over-title rule as AddModule and writes it to every
    /// box of that module. A module with no entry is ignored.
    /// </summary>
    private void UpdateModuleTitle(Module module)
    {
      if (moduleControls.TryGetValue(module, out var controls))
      {
        string displayTitle = string.IsNullOrEmpty(module.UserLabel) ? module.NodeTitle : module.UserLabel;
        foreach (var control in controls)
        {
          control.UpdateTitle(displayTitle);
        }
      }
    }

    /// <summary>
    /// The dialog goes on the topmost ancestor so its full-size overlay covers the whole tree
    /// rather than just this panel. A panel with no parent gets a null root, and no dialog is
    /// shown.
    /// </summary>
    private void ShowNodeSelector()
    {
      var root = GetRootVisualElement();
      if (root != null)
      {
        var selector = new NodeSelectorDialog(this);
        root.Add(selector);
      }
    }

    /// <summary>
    /// Climbs from the parent to the element with no parent. It starts at parent, so a detached
    /// panel returns null rather than itself.
    /// </summary>
    private VisualElement GetRootVisualElement()
    {
      VisualElement current = parent;
      while (current != null && current.parent != null)
      {
        current = current.parent;
      }
      return current;
    }

    // ============================================================
    // Serialization
    // ============================================================

    public ControlPanelData SerializeState()
    {
      // Writes one ControlItemData per box, recording both the module ID and the GUID so that
      // LoadState can fall back to the ID.
      var data = new ControlPanelData();
      data.panelID = this.PanelID;

      var window = GetWindow();
      data.windowData = window.GetWindowData();

      data.isLocked = isLocked;

      // Output order follows dictionary enumeration and then each module's list order, so several
      // boxes of one module stay adjacent.
      foreach (var kvp in moduleControls)
      {
        var module = kvp.Key;
        foreach (var control in kvp.Value)
        {
          var controlData = new ControlItemData
          {
            moduleID = module.moduleData.moduleID,
            moduleGUID = module.moduleData.guidStr,
            positionX = control.resolvedStyle.left,
            positionY = control.resolvedStyle.top
          };
          data.controls.Add(controlData);
        }
      }

      return data;
    }

    /// <summary>
    /// Returns the parent of the nearest enclosing Window, or null when no Window is among the
    /// ancestors.
    /// </summary>
    private VisualElement GetWindowContainer()
    {
      var current = parent;
      while (current != null)
      {
        if (current is Window window)
        {
          return window.parent;
        }
        current = current.parent;
      }
      return null;
    }

    /// <summary>
    /// Finds the nearest ancestor that is a Window, or returns null.
    /// </summary>
    private Window GetWindow()
    {
      var current = parent;
      while (current != null)
      {
        if (current is Window window)
        {
          return window;
        }
        current = current.parent;
      }
      return null;
    }

    /// <summary>
    /// Replaces the panel contents with the saved data: the old boxes are removed, the lock flag
    /// and window geometry are restored, and each control is recreated. Null data only logs. A
    /// control whose module can no longer be found is dropped without a message.
    /// </summary>
    public void LoadState(ControlPanelData data, IReadOnlyList<NodeProject> sourceProjects = null)
    {
      if (data == null)
      {
        Debug.Log($"[ControlPanel:{PanelID}] No control panel data to load");
        return;
      }

      // The boxes are detached from the view before the map is cleared. Clearing alone would leave
      // them on screen.
      foreach (var controls in moduleControls.Values)
      {
        foreach (var control in controls)
        {
          control.RemoveFromHierarchy();
        }
      }
      moduleControls.Clear();

      // The lock is restored before any box is recreated, so AddModuleAtPosition hands the loaded
      // state to each new box.
      isLocked = data.isLocked;
      lockButton.text = isLocked ? "🔒" : "🔓";
      lockButton.style.backgroundColor = isLocked ? Theme.Accent : Theme.SurfaceLight;

      var window = GetWindow();
      window.SetWindowData(data.windowData);

      foreach (var controlData in data.controls)
      {
        // A non-empty GUID is matched across all projects. Only entries without one fall back to
        // the module ID, scoped by sourceProjects.
        Module module = !string.IsNullOrEmpty(controlData.moduleGUID)
          ? FindModuleByGUID(controlData.moduleGUID)
          : FindModuleByID(controlData.moduleID, sourceProjects);

        if (module != null)
        {
          AddModuleAtPosition(module, controlData.positionX, controlData.positionY);
        }
      }
    }

    /// <summary>
    /// The first match wins, checking the preferred projects in order and then every session
    /// project. For example, if P1 and P2 both hold the ID and only P2 is preferred, P2's module is
    /// returned. Null projects, module lists and modules are skipped.
    /// </summary>
    private Module FindModuleByID(string moduleID, IReadOnlyList<NodeProject> preferredScopes)
    {
      // Resolve against the preferred projects first, then fall back to
      // the first match in any project of the session.
      if (preferredScopes != null)
      {
        foreach (var project in preferredScopes)
        {
          var module = project?.modules?.FirstOrDefault(m =>
            m != null && m.moduleData != null && m.moduleData.moduleID == moduleID);
          if (module != null) return module;
        }
      }

      var allProjects = EdgeManager.instance?.GetAllProjects();
      if (allProjects == null) return null;

      foreach (var project in allProjects)
      {
        var module = project?.modules?.FirstOrDefault(m =>
          m != null && m.moduleData != null && m.moduleData.moduleID == moduleID);
        if (module != null) return module;
      }
      return null;
    }

    /// <summary>
    /// Returns the first module in any session project whose GUID string matches, or null when
    /// there is no manager, no projects or no match.
    /// </summary>
    private Module FindModuleByGUID(string guid)
    {
      var allProjects = EdgeManager.instance?.GetAllProjects();
      if (allProjects == null) return null;

      foreach (var project in allProjects)
      {
        var module = project?.modules?.FirstOrDefault(m =>
          m != null && m.moduleData != null && m.moduleData.guidStr == guid);
        if (module != null) return module;
      }
      return null;
    }

    /// <summary>
    /// Works like AddModule but restores a saved position. Both routines share the title rule, the
    /// lock copy and the map and event bookkeeping.
    /// </summary>
    private void AddModuleAtPosition(Module module, float x, float y)
    {
      var controlUI = module.CreateControlUI();
      if (controlUI == null)
      {
        Debug.LogWarning($"[ControlPanel:{PanelID}] {module.NodeTitle} has no control UI");
        return;
      }

      string displayTitle = string.IsNullOrEmpty(module.UserLabel) ? module.NodeTitle : module.UserLabel;
      var draggable = new DraggableControl(controlUI, displayTitle);
      draggable.SetLocked(isLocked);

      // The scheduled callback runs on a later scheduler tick. Until then the box keeps the
      // constructor's left/top of 10, 10, and anything that reads its position in that window sees
      // those values.
      draggable.schedule.Execute(() =>
      {
        draggable.style.left = x;
        draggable.style.top = y;
      });

      contentArea.Add(draggable);

      if (!moduleControls.ContainsKey(module))
        moduleControls[module] = new List<DraggableControl>();
      moduleControls[module].Add(draggable);

      module.OnLabelChanged += () => UpdateModuleTitle(module);
      module.OnModuleDestroyed += RemoveModule;
    }

    // ============================================================
    // NodeSelectorDialog
    // ============================================================

    private class NodeSelectorDialog : VisualElement
    {
      private ControlPanel targetPanel;
      private TextField searchField;
      private ScrollView nodeList;
      private List<NodeItem> nodeItems = new List<NodeItem>();

      public NodeSelectorDialog(ControlPanel panel)
      {
        targetPanel = panel;

        // Absolute positioning with all four insets at 0 stretches the overlay over its parent.
        // The 70% black background dims everything beneath it.
        style.position = Position.Absolute;
        style.left = style.top = style.right = style.bottom = 0;
        style.backgroundColor = new Color(0f, 0f, 0f, 0.7f);
        style.justifyContent = Justify.Center;
        style.alignItems = Align.Center;

        var dialog = new VisualElement();
        dialog.style.width = Length.Percent(90);
        dialog.style.maxWidth = 420;
        dialog.style.height = Length.Percent(80);
        dialog.style.maxHeight = 520;
        dialog.style.backgroundColor = new Color(0.11f, 0.11f, 0.11f);
        dialog.style.borderTopLeftRadius = dialog.style.borderTopRightRadius =
            dialog.style.borderBottomLeftRadius = dialog.style.borderBottomRightRadius = 6;
        dialog.style.borderTopWidth = dialog.style.borderBottomWidth =
            dialog.style.borderLeftWidth = dialog.style.borderRightWidth = 1;
        dialog.style.borderTopColor = dialog.style.borderBottomColor =
            dialog.style.borderLeftColor = dialog.style.borderRightColor = new Color(0.2f, 0.2f, 0.2f);
        dialog.style.flexDirection = FlexDirection.Column;
        dialog.style.overflow = Overflow.Hidden;

        var header = new VisualElement();
        header.style.paddingTop = header.style.paddingBottom = 16;
        header.style.paddingLeft = header.style.paddingRight = 20;
        header.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f);
        header.style.borderBottomWidth = 1;
        header.style.borderBottomColor = new Color(0.2f, 0.2f, 0.2f);
        var title = new Label("Select Node");
        title.style.fontSize = 16;
        title.style.color = new Color(0.9f, 0.9f, 0.9f);
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        header.Add(title);
        dialog.Add(header);

        var searchContainer = new VisualElement();
        searchContainer.style.paddingTop = searchContainer.style.paddingBottom = 8;
        searchContainer.style.paddingLeft = searchContainer.style.paddingRight = 20;
        searchContainer.style.backgroundColor = new Color(0.11f, 0.11f, 0.11f);
        searchField = new TextField();
        searchField.value = "";
        searchField.style.height = 32;
        searchField.RegisterValueChangedCallback(OnSearchChanged);
        // Looks up the inner input element by its UI Toolkit name to style it. If the lookup finds
        // nothing, the styling is skipped and the field keeps its default look.
        var searchInput = searchField.Q<VisualElement>("unity-text-input");
        if (searchInput != null)
        {
          searchInput.style.backgroundColor = new Color(0.082f, 0.082f, 0.082f);
          searchInput.style.borderTopLeftRadius = searchInput.style.borderTopRightRadius =
              searchInput.style.borderBottomLeftRadius = searchInput.style.borderBottomRightRadius = 4;
          searchInput.style.borderTopColor = searchInput.style.borderBottomColor =
              searchInput.style.borderLeftColor = searchInput.style.borderRightColor = new Color(0.2f, 0.2f, 0.2f);
          searchInput.style.color = new Color(0.9f, 0.9f, 0.9f);
        }
        searchContainer.Add(searchField);
        dialog.Add(searchContainer);

        nodeList = new ScrollView();
        nodeList.style.flexGrow = 1;
        nodeList.style.backgroundColor = new Color(0.082f, 0.082f, 0.082f);
        nodeList.style.marginLeft = nodeList.style.marginRight = 12;
        nodeList.style.marginTop = nodeList.style.marginBottom = 8;
        nodeList.style.borderTopLeftRadius = nodeList.style.borderTopRightRadius =
            nodeList.style.borderBottomLeftRadius = nodeList.style.borderBottomRightRadius = 4;
        dialog.Add(nodeList);

        var footer = new VisualElement();
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.justifyContent = Justify.FlexEnd;
        footer.style.paddingTop = footer.style.paddingBottom = 16;
        footer.style.paddingLeft = footer.style.paddingRight = 20;
        footer.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f);
        footer.style.borderTopWidth = 1;
        footer.style.borderTopColor = new Color(0.2f, 0.2f, 0.2f);

        // Cancel removes the overlay itself, which also discards any checked items.
        var cancelButton = CreateDialogButton("Cancel", () => RemoveFromHierarchy(), false);
        cancelButton.style.marginRight = 8;
        footer.Add(cancelButton);

        var addButton = CreateDialogButton("Add Selected", OnAddClicked, true);
        footer.Add(addButton);

        dialog.Add(footer);

        Add(dialog);

        // The list is filled once, at construction, so modules added to the project while the
        // dialog is open do not appear.
        PopulateNodeList();

        // Close on outside click
        RegisterCallback<PointerDownEvent>((evt) =>
        {
          if (evt.target == this)
          {
            RemoveFromHierarchy();
          }
        }, TrickleDown.TrickleDown);
      }

      /// <summary>
      /// Primary buttons use the accent fill with no border, and secondary buttons use a surface
      /// fill with a 1 px border. The captured colour pair drives the hover swap.
      /// </summary>
      private Button CreateDialogButton(string text, Action onClick, bool isPrimary)
      {
        var button = new Button(onClick) { text = text };
        button.style.height = 32;
        button.style.paddingLeft = button.style.paddingRight = 20;
        button.style.backgroundColor = isPrimary ? new Color(0.8f, 0.2f, 0.5f, 1f) : new Color(0.15f, 0.15f, 0.15f);
        button.style.color = new Color(0.9f, 0.9f, 0.9f);
        button.style.borderTopLeftRadius = button.style.borderTopRightRadius =
            button.style.borderBottomLeftRadius = button.style.borderBottomRightRadius = 4;
        button.style.borderTopWidth = button.style.borderBottomWidth =
            button.style.borderLeftWidth = button.style.borderRightWidth = isPrimary ? 0 : 1;
        button.style.borderTopColor = button.style.borderBottomColor =
            button.style.borderLeftColor = button.style.borderRightColor = new Color(0.2f, 0.2f, 0.2f);
        button.style.fontSize = 12;
        button.style.unityFontStyleAndWeight = FontStyle.Bold;

        var normalColor = isPrimary ? new Color(0.8f, 0.2f, 0.5f, 1f) : new Color(0.15f, 0.15f, 0.15f);
        var hoverColor = isPrimary ? new Color(0.9f, 0.3f, 0.6f, 1f) : new Color(0.2f, 0.2f, 0.2f);

        button.RegisterCallback<MouseEnterEvent>((evt) => button.style.backgroundColor = hoverColor);
        button.RegisterCallback<MouseLeaveEvent>((evt) => button.style.backgroundColor = normalColor);

        return button;
      }

      /// <summary>
      /// Lists only modules whose HasControlUI is true, from the active project only. Modules that
      /// already have boxes in the panel are listed again. With no active project the list stays
      /// empty.
      /// </summary>
      private void PopulateNodeList()
      {
        var activeProject = EdgeManager.instance?.GetActiveProject();
        if (activeProject == null) return;

        foreach (var module in activeProject.modules)
        {
          if (module.HasControlUI)
          {
            var nodeItem = new NodeItem(module);
            nodeItems.Add(nodeItem);
            nodeList.Add(nodeItem);
          }
        }
      }

      /// <summary>
      /// A case-insensitive substring match on NodeTitle only, so the user label is not searched.
      /// For example, "osc" shows "Oscillator", and empty text shows every row.
      /// </summary>
      private void OnSearchChanged(ChangeEvent<string> evt)
      {
        var searchText = evt.newValue.ToLower();
        foreach (var nodeItem in nodeItems)
        {
          bool visible = string.IsNullOrEmpty(searchText) || nodeItem.NodeName.ToLower().Contains(searchText);
          nodeItem.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }
      }

      /// <summary>
      /// Adds checked items in list order. Rows hidden by the search filter keep their check state
      /// and are still added.
      /// </summary>
      private void OnAddClicked()
      {
        foreach (var item in nodeItems)
        {
          if (item.IsSelected)
          {
            targetPanel.AddModule(item.Module);
          }
        }
        RemoveFromHierarchy();
      }
    }

    /// <summary>
    /// One selectable row. IsSelected mirrors the checkbox through its value-changed callback, and
    /// OnAddClicked reads it.
    /// </summary>
    private class NodeItem : VisualElement
    {
      public Module Module { get; private set; }
      public string NodeName => Module.NodeTitle;
      public bool IsSelected { get; private set; }

      private Toggle checkbox;

      public NodeItem(Module module)
      {
        Module = module;

        style.flexDirection = FlexDirection.Row;
        style.alignItems = Align.Center;
        style.paddingTop = style.paddingBottom = 8;
        style.paddingLeft = style.paddingRight = 12;
        style.borderBottomWidth = 1;
        style.borderBottomColor = new Color(0.2f, 0.2f, 0.2f);

        RegisterCallback<MouseEnterEvent>((evt) => style.backgroundColor = new Color(0.15f, 0.15f, 0.15f));
        RegisterCallback<MouseLeaveEvent>((evt) => style.backgroundColor = Color.clear);

        checkbox = new Toggle();
        checkbox.style.marginRight = 12;
        checkbox.RegisterValueChangedCallback((evt) => IsSelected = evt.newValue);
        Add(checkbox);

        // When a label exists both names are shown, for example "Filter (Lead)". Otherwise only
        // the title is shown.
        string displayText = string.IsNullOrEmpty(module.UserLabel)
            ? module.NodeTitle
            : module.NodeTitle + " (" + module.UserLabel + ")";
        var label = new Label(displayText);
        label.style.flexGrow = 1;
        label.style.fontSize = 13;
        label.style.color = new Color(0.9f, 0.9f, 0.9f);
        Add(label);
      }
    }

    // ============================================================
    // DraggableControl
    // ============================================================

    private class DraggableControl : VisualElement
    {
      private VisualElement content;
      private string title;
      private bool isLocked = false;
      private Label titleLabel;

      public DraggableControl(VisualElement content, string title)
      {
        this.content = content;
        this.title = title;

        // The box starts at 10, 10 inside its parent. AddModuleAtPosition later overrides that,
        // and AddModule leaves it.
        style.position = Position.Absolute;
        style.left = 10;
        style.top = 10;
        style.backgroundColor = new Color(0.11f, 0.11f, 0.11f);
        style.borderTopLeftRadius = style.borderTopRightRadius =
            style.borderBottomLeftRadius = style.borderBottomRightRadius = 6;
        style.borderTopWidth = style.borderBottomWidth =
            style.borderLeftWidth = style.borderRightWidth = 1;
        style.borderTopColor = style.borderBottomColor =
            style.borderLeftColor = style.borderRightColor = new Color(0.2f, 0.2f, 0.2f);
        style.overflow = Overflow.Hidden;

        var titleBar = new VisualElement();
        titleBar.style.flexDirection = FlexDirection.Row;
        titleBar.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f);
        titleBar.style.paddingLeft = 12;
        titleBar.style.paddingRight = 4;
        titleBar.style.height = 28;
        titleBar.style.alignItems = Align.Center;
        titleBar.style.borderBottomWidth = 1;
        titleBar.style.borderBottomColor = new Color(0.2f, 0.2f, 0.2f);

        titleLabel = new Label(title);
        titleLabel.style.fontSize = 12;
        titleLabel.style.flexGrow = 1;
        titleLabel.style.color = new Color(0.9f, 0.9f, 0.9f);
        titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        titleBar.Add(titleLabel);

        // This takes the control out of the view and out of the panel's moduleControls, so a later
        // save or convert no longer includes it.
        var removeButton = new Button(() =>
        {
          // The owning panel must be looked up before RemoveFromHierarchy, because once the box is
          // detached it has no ancestors to search.
          GetFirstAncestorOfType<ControlPanel>()?.RemoveControl(this);
          RemoveFromHierarchy();
        }) { text = "×" };
        removeButton.style.width = removeButton.style.height = 20;
        removeButton.style.backgroundColor = Color.clear;
        removeButton.style.color = new Color(0.4f, 0.4f, 0.4f);
        removeButton.style.borderTopWidth = removeButton.style.borderBottomWidth =
            removeButton.style.borderLeftWidth = removeButton.style.borderRightWidth = 0;
        removeButton.style.fontSize = 14;
        removeButton.RegisterCallback<MouseEnterEvent>((evt) => removeButton.style.color = new Color(0.9f, 0.9f, 0.9f));
        removeButton.RegisterCallback<MouseLeaveEvent>((evt) => removeButton.style.color = new Color(0.4f, 0.4f, 0.4f));
        titleBar.Add(removeButton);

        Add(titleBar);

        var contentContainer = new VisualElement();
        contentContainer.style.paddingLeft = 
        contentContainer.style.paddingRight = 8;
        contentContainer.style.paddingTop = 
        contentContainer.style.paddingBottom = 8;
        contentContainer.Add(content);
        Add(contentContainer);

        SetupDrag(titleBar);
      }

      public void UpdateTitle(string newTitle)
      {
        title = newTitle;
        if (titleLabel != null)
        {
          titleLabel.text = newTitle;
        }
      }

      /// <summary>
      /// A locked box is drawn at 70% opacity. The flag is checked only when a drag starts.
      /// </summary>
      public void SetLocked(bool locked)
      {
        isLocked = locked;
        style.opacity = locked ? 0.7f : 1f;
      }

      /// <summary>
      /// dragging and offset are locals captured by the three closures, so each box has its own
      /// drag state.
      /// </summary>
      private void SetupDrag(VisualElement dragHandle)
      {
        bool dragging = false;
        Vector2 offset = Vector2.zero;

        dragHandle.RegisterCallback<PointerDownEvent>((evt) =>
        {
          if (isLocked)
            return;

          dragging = true;
          // The offset is the pointer minus the box corner, in parent coordinates, so the box does
          // not jump under the pointer. For example, a box at (100, 50) pressed at (130, 60) gives
          // an offset of (30, 10).
          Vector2 currentPos = new Vector2(resolvedStyle.left, resolvedStyle.top);
          Vector2 mousePos = parent.WorldToLocal(evt.position);
          offset = mousePos - currentPos;
          // Capturing the pointer keeps move and up events arriving at the handle even when the
          // pointer leaves it mid-drag.
          dragHandle.CapturePointer(evt.pointerId);
          // Stopping propagation keeps the press from reaching ancestors. Moving the box to the
          // end of the child list then draws it above its siblings.
          evt.StopPropagation();
          this.BringToFront();
        });

        dragHandle.RegisterCallback<PointerUpEvent>((evt) =>
        {
          // Releasing always ends the drag and frees the capture, whatever the lock state.
          dragging = false;
          dragHandle.ReleasePointer(evt.pointerId);
        });

        dragHandle.RegisterCallback<PointerMoveEvent>((evt) =>
        {
          if (!dragging) return;

          Vector2 localMouse = parent.WorldToLocal(evt.position);
          Vector2 newPos = localMouse - offset;

          // Holding Shift snaps both axes to the nearest multiple of Window.GridSize. For example,
          // with a grid of 10, x = 37 becomes 40 and y = 34 becomes 30.
          if (evt.shiftKey)
          {
            var grid = Window.GridSize;
            newPos.x = Mathf.Round(newPos.x / grid) * grid;
            newPos.y = Mathf.Round(newPos.y / grid) * grid;
          }

          // Each axis is clamped at 0 so the box cannot leave past the top or left edge. There is
          // no upper clamp, so (-12, 40) becomes (0, 40) while large values pass through
          // unchanged.
          style.left = Mathf.Max(0, newPos.x);
          style.top = Mathf.Max(0, newPos.y);
        });
      }
    }
  }
}
