/*
 * Builds a node whose content is a child NodeProject and mirrors that child's boundary modules as
 * ports on the outer node. SyncBoundaryPorts matches GroupInputModule and GroupOutputModule
 * instances to dynamic ports by Guid and bridges values, labels and types both ways. The group can
 * be linked to a Custom Node definition file through CustomNodeLibrary and CustomNodeSync; the id,
 * name, stamp and the runtime missing and newer flags drive the header, the buttons and the More
 * menu. When the child has both an FxIn and an FxOut boundary, the node shows an Fx face, and
 * GraphInsertStep feeds each chain frame into the child through a mailbox texture and returns the
 * child's output. On save, the outer port list is written to data so that ports can be rebuilt in
 * InitCustomUI before any child project is attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.Localization;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// The persistent state lives in GroupModuleData. Ports, bridge subscriptions, Fx resources and
    /// the child project reference exist only at runtime and are rebuilt from data and from the
    /// child.
    /// </summary>
    [NodeCategory("Group", "Group", "Nestable subgraph (dive in)", order: 0, id: "Group")]
    public class GroupModule : Module
    {
        // ── Custom Node (定義インスタンス) の紐付け ──────────────

        public string DefinitionId => data != null ? data.definitionId : "";

        /// <summary>
        /// True whenever a definition id is stored, even after BackToGroup has cleared
        /// isCustomNode. This is what lets a detached group still offer Update and Revert.
        /// </summary>
        public bool HasDefinition => data != null && !string.IsNullOrEmpty(data.definitionId);

        /// <summary>
        /// The library's current entry name wins over the stored name, so a renamed definition
        /// shows its new name. The stored name is used only when the file can't be found.
        /// </summary>
        public string DefinitionName =>
            data == null ? "" : (CustomNodeLibrary.Find(data.definitionId)?.name ?? data.definitionName);

        /// <summary>
        /// A set isCustomNode flag with an empty definitionId still counts as a plain group.
        /// </summary>
        public bool IsCustomNode => HasDefinition && data.isCustomNode;

        /// <summary>追従している定義のスタンプ。空 = まだ定義と一致確認していない。</summary>
        public string DefinitionStamp => data != null ? data.definitionStamp : "";

        /// <summary>
        /// Expects data to be non-null. Both flags are cleared because the caller has just written
        /// or matched the file with this stamp. Registering comes before the state notification, so
        /// listeners of that notification already see this instance.
        /// </summary>
        public void BindDefinition(string definitionId, string definitionName, string stamp)
        {
            data.definitionId = definitionId;
            data.definitionName = definitionName;
            data.isCustomNode = true;
            data.definitionStamp = stamp;
            definitionMissing = false;
            definitionNewer = false;
            CustomNodeSync.Register(this);
            OnDefinitionStateChanged();
        }

        /// <summary>表示を定義と一致させた。更新通知から呼ぶ。</summary>
        public void MarkFollowed(string stamp)
        {
            // Records the stamp of the file content that the group now shows. Clearing the newer
            // flag hides the overwrite warning in ConvertAsync.
            data.definitionStamp = stamp;
            definitionNewer = false;
            OnDefinitionStateChanged();
        }

        public void SetDefinitionMissing(bool missing)
        {
            // Skipping unchanged values avoids a UI refresh and a global notification on every
            // recheck.
            if (definitionMissing == missing) return;
            definitionMissing = missing;
            OnDefinitionStateChanged();
        }

        /// <summary>定義 file がこの Group の中身より新しいか。</summary>
        public void SetDefinitionNewer(bool newer)
        {
            if (definitionNewer == newer) return;
            definitionNewer = newer;
            OnDefinitionStateChanged();
        }

        /// <summary>file から離れて this だけの Group に戻す。file は変えない。</summary>
        public void BackToGroup()
        {
            // Only the flag is cleared. The id, name and stamp stay, so HasDefinition remains true
            // and the menu can still offer Revert and the Convert dialog can offer Update of the
            // same file.
            if (!IsCustomNode) return;
            data.isCustomNode = false;
            OnDefinitionStateChanged();
            CustomNodeSync.RecheckAll();
        }

        /// <summary>
        /// The convert button is hidden for Custom Nodes, but the guard still keeps a stray call
        /// from rebinding. A group that came from a definition gets the Update/Create choice; a
        /// fresh group is saved as a new definition directly.
        /// </summary>
        private void OnConvertClicked()
        {
            if (IsCustomNode) return;
            if (HasDefinition)
            {
                ConvertAsync().Forget();
                return;
            }

            CreateDefinition();
        }

        /// <summary>
        /// Asks whether to overwrite the linked definition or create a new one. Update is offered
        /// only when the library entry exists and is writable.
        /// </summary>
        private async UniTaskVoid ConvertAsync()
        {
            var dialog = DialogManager.Instance;
            if (dialog == null) return;

            var entry = CustomNodeLibrary.Find(data.definitionId);
            var writable = entry != null && entry.writable;
            var name = DefinitionName;

            // The button indices depend on whether Update is shown. Writable gives [Update, Create
            // New, Cancel] with updateIndex 0 and createIndex 1. Read-only gives [Create New,
            // Cancel] with updateIndex -1 and createIndex 0. Cancel never matches either index, so
            // it does nothing.
            var labels = new List<string>();
            var updateIndex = -1;
            if (writable)
            {
                updateIndex = labels.Count;
                labels.Add(Loc.T("Update \"{0}\"", name));
            }

            var createIndex = labels.Count;
            labels.Add(Loc.T("Create New"));
            labels.Add(Loc.T("Cancel"));

            var message = Loc.T("This group came from \"{0}\".", name);
            if (writable)
            {
                // The minus one treats this group as one of the counted instances. For example, a
                // count of 3 reports 2 other nodes.
                var others = CustomNodeSync.CountInstances(data.definitionId) - 1;
                if (others > 0)
                    message += "\n" + Loc.T("Updating it also changes {0} other node(s) in this project.", others);
                if (definitionNewer)
                    message += "\n" + Loc.T("Its file has changed since this group was taken out. Updating overwrites that.");
            }

            int answer = await dialog.ShowChoicesAsync(message, new Vector2(360, 300), labels.ToArray());
            // Everything is checked again after the await. The Unity object may have been
            // destroyed, or the group may have been rebound or converted while the dialog was
            // open. A negative answer means the dialog was dismissed.
            if (this == null || !HasDefinition || IsCustomNode || answer < 0) return;

            if (answer == updateIndex)
            {
                // The entry is fetched again because the library may have changed while the dialog
                // was open.
                var latest = CustomNodeLibrary.Find(data.definitionId);
                if (latest != null && latest.writable) UpdateDefinition(latest);
            }
            else if (answer == createIndex)
            {
                CreateDefinition();
            }
        }

        private void Share()
        {
            var entry = CustomNodeLibrary.Find(data.definitionId);
            // Without a library entry there is nothing to share, so the group is flagged as
            // missing, which adds "(missing)" to a Custom Node's title.
            if (entry == null)
            {
                UnityEngine.Debug.LogWarning("[CustomNode] 定義が無いので共有できない: " + DefinitionName);
                SetDefinitionMissing(true);
                return;
            }
            EdgeManager.instance?.NodeProjectSerializer?.ShareCustomNode(entry);
        }

        private void RevertToDefinition()
        {
            // Revert applies only to a detached group that still remembers its definition.
            if (!HasDefinition || IsCustomNode) return;
            if (CustomNodeLibrary.Find(data.definitionId) == null)
            {
                UnityEngine.Debug.LogWarning("[CustomNode] 定義が無いので戻せない: " + DefinitionName);
                SetDefinitionMissing(true);
                return;
            }

            // Clearing the stamp means the group no longer claims to match any file version. The
            // follow request can then bring the content back in line with the definition.
            data.isCustomNode = true;
            data.definitionStamp = "";
            definitionNewer = false;
            OnDefinitionStateChanged();
            CustomNodeSync.RequestFollow(this);
        }

        /// <summary>Group 自身の現在の中身で定義を書き戻す。書けなかったら false。</summary>
        private bool UpdateDefinition(CustomNodeLibrary.Entry entry)
        {
            // Returns false when serialization or the library write fails. In that case the
            // binding is left untouched.
            var json = BuildDefinitionGraphJson();
            if (json == null) return false;

            if (!CustomNodeLibrary.Update(entry, json, CapturePreviewPng()))
                return false;

            // The stamp is computed from the same JSON that was just written, so it matches the
            // file content exactly.
            BindDefinition(entry.id, entry.name, CustomNodeSync.Stamp(json));
            UnityEngine.Debug.Log("[CustomNode] 定義を更新した: " + entry.name);
            return true;
        }

        /// <summary>
        /// この Group を Custom Node にする。
        /// updateExisting が false なら、紐付いている定義があっても新規保存する（定義は変えない）。
        /// </summary>
        public bool TryConvertToCustomNode(bool updateExisting, out string error)
        {
            // Returns false with a readable message that names the next step for the caller. The
            // mode words in the messages refer to updateExisting: true is 'update' and false is
            // 'create'.
            error = null;

            if (IsCustomNode)
            {
                error = "This node is already a Custom Node. Call graph_back_to_group first to edit it.";
                return false;
            }

            // Create mode saves a new definition even if one is already linked. The old file is
            // not changed; the group is simply rebound to the new one.
            if (!updateExisting)
            {
                if (CreateDefinition()) return true;
                error = "Could not save the Custom Node. The group may never have been opened (it has no content yet), "
                      + "or the file could not be written (see read_console).";
                return false;
            }

            // Update mode needs a linked, existing and writable definition. Each failure gets its
            // own message.
            if (!HasDefinition)
            {
                error = "This group did not come from a Custom Node, so there is nothing to update. Use mode 'create'.";
                return false;
            }

            var entry = CustomNodeLibrary.Find(data.definitionId);
            if (entry == null)
            {
                error = "The Custom Node file this group came from is missing. Use mode 'create' to save a new one.";
                return false;
            }
            if (!entry.writable)
            {
                error = "The Custom Node this group came from is built in and read-only. Use mode 'create' to save a new one.";
                return false;
            }

            if (!UpdateDefinition(entry))
            {
                error = "Could not write the Custom Node file (see read_console).";
                return false;
            }

            return true;
        }

        /// <summary>Group 自身の今の中身を graph JSON に起こす。</summary>
        private string BuildDefinitionGraphJson()
        {
            // Returns null when there is no serializer or the group can't be serialized. Both
            // callers treat null as failure.
            var serializer = EdgeManager.instance?.NodeProjectSerializer;
            var groupJson = serializer?.SerializeGroupToJson(this);
            if (groupJson == null) return null;

            // The group's own guid is passed along with the serialized group when the definition
            // JSON is built.
            return CustomNodeSync.ToDefinitionJson(groupJson, data.guidStr);
        }

        private void OnDefinitionStateChanged()
        {
            // The local header and buttons are updated first, then every listener is told through
            // CustomNodeSync.
            RefreshDefinitionUI();
            CustomNodeSync.NotifyStateChanged();
        }

        private void RefreshDefinitionUI()
        {
            // moreButton is created in InitCustomUI, so null means the node UI hasn't been built
            // yet.
            if (moreButton == null) return;

            var define = IsCustomNode;

            // A Custom Node hides renaming, entering and converting. Its content is reached only
            // through View Inside in the More menu.
            var display = define ? DisplayStyle.None : DisplayStyle.Flex;
            nameField.style.display = display;
            enterButton.style.display = display;
            convertButton.style.display = display;

            if (GeneratedNode == null) return;

            // For a Custom Node the title is the definition name. For example, a definition named
            // "Blur" whose file is gone shows "Blur (missing)". Otherwise DisplayTitle is used.
            var title = DisplayTitle;
            if (define)
            {
                title = DefinitionName;
                if (definitionMissing)
                    title += " (missing)";
            }
            GeneratedNode.SetTitle(title);

            // The header element is found by its "node-header" class. A null style keyword removes
            // the teal override and restores the stylesheet colour.
            var header = GeneratedNode.Q(null, "node-header");
            if (header != null)
            {
                header.style.backgroundColor = define
                    ? new StyleColor(CustomNodeHeaderColor)
                    : new StyleColor(StyleKeyword.Null);
            }
        }

        private void ShowMoreMenu()
        {
            var menu = new GenericDropdownMenu();

            // In a read-only project the only item is View Inside. No export, share or conversion
            // is offered.
            var readOnly = CustomNodeSync.IsReadOnly(EdgeManager.instance?.GetActiveProject());

            if (readOnly)
            {
                menu.AddItem(Loc.T("View Inside"), false, EnterGroup);
            }
            else if (IsCustomNode)
            {
                menu.AddItem(Loc.T("View Inside"), false, EnterGroup);
                menu.AddItem(Loc.T(BackToGroupText), false, BackToGroup);
                menu.AddItem(Loc.T("Share"), false, Share);
            }
            else
            {
                menu.AddItem(Loc.T("Export"), false,
                    () => EdgeManager.instance?.NodeProjectSerializer?.ExportGroup(this));
                menu.AddItem(Loc.T("Save as Preset"), false, SaveAsPreset);
            }

            // A detached group with a known definition gets a Revert item. The item is greyed out
            // while the file can't be found.
            if (!readOnly && !IsCustomNode && HasDefinition)
            {
                var definition = DefinitionName;
                if (CustomNodeLibrary.Find(data.definitionId) != null)
                    menu.AddItem(Loc.T("Revert to \"{0}\"", definition), false, RevertToDefinition);
                else
                    menu.AddDisabledItem(Loc.T("Revert to \"{0}\"", definition), false);
            }

            // The menu is anchored at the button's world bounds and parented to the pannable area
            // when it exists.
            var dropdownRoot = EdgeManager.instance?.PannableArea ?? (VisualElement)moreButton;
            menu.DropDown(moreButton.worldBound, dropdownRoot, false);
        }

        // ── Data ─────────────────────────────────────

        [Serializable]
        public class GroupModuleData : PolymorphicModuleData
        {
            /// <summary>定義に従う Custom Node として振る舞うか。</summary>
            public bool isCustomNode;
            public string groupName = "Group";
            /// <summary>
            /// A snapshot of the outer ports, including the two Fx face ports. It lets
            /// RestoreBoundaryPortsFromData recreate port ids before the child project is attached.
            /// </summary>
            public List<BoundaryPortInfo> boundaryPorts = new();
            public string definitionId = "";
            public string definitionName = "";
            /// <summary>この Group の中身と一致している file の Stamp。空のときは次に追従するとき渡し直す。</summary>
            public string definitionStamp = "";
        }

        /// <summary>
        /// One saved outer port. guid is the boundary module's Guid, or the fixed Fx port id when
        /// isFxChain is set. portTypeName is null for untyped (object) ports.
        /// </summary>
        [Serializable]
        public class BoundaryPortInfo
        {
            public string guid;
            public bool isInput;
            public string portTypeName;
            public bool isFxChain;
        }

        // ── Serializable fields ──────────────────────

        [SerializeField] private GroupModuleData data;
        /// <summary>
        /// The live name that the UI binds to. It is copied back into data.groupName in
        /// GetDerivedModuleData.
        /// </summary>
        public ReactiveProperty<string> groupName = new ReactiveProperty<string>("Group");

        // ── Runtime ──────────────────────────────────

        private readonly Dictionary<string, DynamicPort<PassthroughWrapper>> inPorts = new();
        private readonly Dictionary<string, DynamicPort<PassthroughWrapper>> outPorts = new();
        /// <summary>
        /// Bridge subscriptions per boundary Guid. They are kept apart from the port maps so that a
        /// port restored from saved data can exist before its boundary module is known.
        /// </summary>
        private readonly Dictionary<string, CompositeDisposable> portSubs = new();
        /// <summary>
        /// Created on the first EnterGroup or supplied through AttachChildProject. It is deleted in
        /// OnModuleDestroy.
        /// </summary>
        private NodeProject childProject;

        /// <summary>紐付いた定義 file が見つからない。</summary>
        private bool definitionMissing;
        /// <summary>
        /// Set from outside through SetDefinitionNewer. While true, the Convert dialog warns that
        /// updating will overwrite changes made to the file. Like definitionMissing, it is not
        /// saved.
        /// </summary>
        private bool definitionNewer;

        internal const string ConvertText = "Convert to Custom Node";
        internal const string BackToGroupText = "Back to Group";

        private TextField nameField;
        private Button enterButton;
        private Button convertButton;
        private Button moreButton;
        private VisualElement previewSlot;
        private VisualElement previewBox;
        private RenderTexture shownPreview;
        /// <summary>
        /// Prevents a second OnProjectChanged subscription if InitCustomUI runs again. It also
        /// tells OnModuleDestroy whether there is anything to unsubscribe.
        /// </summary>
        private bool subscribedProjectChanged;

        private static readonly Color CustomNodeHeaderColor = new Color(0.13f, 0.42f, 0.44f);

        // ── Data lifecycle ───────────────────────────

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A fresh group starts with the "Group" name and no definition link.
            data = new GroupModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                groupName = "Group",
            };
            groupName.Value = data.groupName;
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // When a group that already has a child project loads data again, the incoming stamp
            // is cleared if the data turns it into a Custom Node or points it at a different
            // definition. For example, a plain group loading data with isCustomNode true and id
            // "A" gets an empty stamp, so it won't claim to match the file.
            if (PolymorphicModuleData.TryCast<GroupModuleData>(baseData, rawJson, out var typed))
            {
                // 定義から取り込み直して readonly の子 project に入れ替えた場合、書き出し済みの保存値を引き継がない。
                var replacingChild = childProject != null && data != null;
                var staleStamp = replacingChild && typed.isCustomNode && !string.IsNullOrEmpty(typed.definitionId)
                    && (!data.isCustomNode || data.definitionId != typed.definitionId);
                if (staleStamp) typed.definitionStamp = "";

                data = typed;
                groupName.Value = string.IsNullOrEmpty(typed.groupName) ? "Group" : typed.groupName;
                // The base class field is kept pointing at the same object as data.
                moduleData = data;
                if (!string.IsNullOrEmpty(data.definitionId)) CustomNodeSync.Register(this);
                RefreshDefinitionUI();
                // Other listeners are told only when existing data was replaced in place. A first
                // load already registered above.
                if (replacingChild) CustomNodeSync.NotifyStateChanged();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Forces a notification so subscribers receive the name even when it equals the
            // current value.
            groupName.SetValueAndForceNotify(data.groupName);
        }

        /// <summary>
        /// The first call creates a child project named after the group, links it to the active
        /// project as its parent, and notifies the change. Later calls switch the active project to
        /// the existing child.
        /// </summary>
        public void EnterGroup()
        {
            var pm = EdgeManager.instance?.ProjectManager;
            if (pm == null) return;

            if (childProject == null)
            {
                var currentProject = pm.ActiveProject;
                childProject = pm.CreateNewProject(groupName.Value);
                childProject.parentProject = currentProject;
                pm.NotifyProjectChanged();
            }
            else
            {
                pm.SetActiveProject(childProject);
            }
        }

        public NodeProject GetChildProject()
        {
            return childProject;
        }

        private string SafeFileName()
        {
            // Example: " My/FX " becomes "My_FX". The name is trimmed, and each invalid file-name
            // character becomes '_'. A name that is empty after trimming falls back to "Group".
            var name = string.IsNullOrEmpty(groupName.Value) ? "Group" : groupName.Value.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return string.IsNullOrEmpty(name) ? "Group" : name;
        }

        private void SaveAsPreset()
        {
            // Nothing is written when the group can't be serialized.
            if (EdgeManager.instance?.NodeProjectSerializer?.SerializeGroupToJson(this) is not { } json)
                return;

            var dir = Path.Combine(GroupPresetLibrary.UserFolder, "Presets");
            Directory.CreateDirectory(dir);

            // The preset path comes from the group name, so saving again under the same name
            // overwrites the earlier preset. In that case only the library is notified.
            var firstPath = Path.Combine(dir, SafeFileName() + ".synapsegroup");
            var isUpdate = File.Exists(firstPath);

            File.WriteAllText(firstPath, json);
            // The thumbnail sits next to the preset with the same base name and a .png extension.
            SavePresetThumbnail(firstPath);

            if (isUpdate)
            {
                NodeLibrary.NotifyLibraryChanged();
                UnityEngine.Debug.Log("[GroupPreset] Updated user preset: " + firstPath);
                return;
            }

            // A new file is registered with the library. If registration fails, the file stays on
            // disk and only a warning is logged.
            if (GroupPresetLibrary.RegisterUserPresetFile(firstPath))
                UnityEngine.Debug.Log("[GroupPreset] Saved user preset: " + firstPath);
            else
                UnityEngine.Debug.LogWarning(
                    "[GroupPreset] Saved file but name collides with an existing preset: " + firstPath);
        }

        /// <summary>この Group を新規の Custom Node として保存し、file に紐付け直す。保存できたら true。</summary>
        private bool CreateDefinition()
        {
            var json = BuildDefinitionGraphJson();
            if (json == null) return false;

            // The display name keeps characters that SafeFileName replaces; only the file name is
            // sanitized.
            var name = string.IsNullOrEmpty(groupName.Value) ? "Group" : groupName.Value.Trim();
            if (name.Length == 0) name = "Group";

            // Create returns null on failure, and the group then stays unbound.
            var entry = CustomNodeLibrary.Create(SafeFileName(), name, json, CapturePreviewPng());
            if (entry == null) return false;

            BindDefinition(entry.id, entry.name, CustomNodeSync.Stamp(json));
            return true;
        }

        /// <summary>
        /// When there is no preview image, any old thumbnail at the path is deleted, so a stale
        /// image can't sit next to the updated preset.
        /// </summary>
        private void SavePresetThumbnail(string presetPath)
        {
            var thumbnailPath = Path.ChangeExtension(presetPath, ".png");
            if (CapturePreviewPng() is not { } png)
            {
                if (File.Exists(thumbnailPath))
                    File.Delete(thumbnailPath);
                return;
            }

            File.WriteAllBytes(thumbnailPath, png);
        }

        /// <summary>
        /// Returns null when the child has no preview texture.
        /// </summary>
        private byte[] CapturePreviewPng()
        {
            if (ResolvePreviewTexture() is not { } source)
                return null;

            const int width = 384;
            // Keeps the aspect ratio at a fixed width of 384. For example, a 1920x1080 source
            // gives 384 * 1080 / 1920 = 216. The Max(1, ...) calls avoid division by zero and
            // zero-sized textures.
            var height = Mathf.Max(1, Mathf.RoundToInt(width * source.height / (float)Mathf.Max(1, source.width)));
            var temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            Texture2D readable = null;
            // ReadPixels reads from the active render texture, which is why temp is activated
            // after the blit.
            try
            {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                readable = new Texture2D(width, height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readable.Apply();
                return readable.EncodeToPNG();
            }
            finally
            {
                // Runs even if encoding throws. It restores the previous active target, returns
                // the temporary texture, and destroys the readback texture.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(temp);
                if (readable != null)
                    UnityEngine.Object.Destroy(readable);
            }
        }

        /// <summary>
        /// Sets the child from outside instead of creating it in EnterGroup. A non-empty name
        /// replaces both the live name and the saved one. The ports are then synced to the new
        /// child, and a follow of the definition is requested.
        /// </summary>
        public void AttachChildProject(NodeProject child, string name)
        {
            childProject = child;
            if (!string.IsNullOrEmpty(name))
            {
                groupName.Value = name;
                if (data != null)
                    data.groupName = name;
            }

            SyncBoundaryPorts();
            CustomNodeSync.RequestFollow(this);
        }

        // ── UI construction ──────────────────────────

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            previewSlot = new VisualElement();
            previewSlot.style.display = DisplayStyle.None;
            previewSlot.AddToClassList("non-draggable-node-ui");
            previewBox = NodePreviewUI.CreateContainer(this);
            previewSlot.Add(previewBox);
            container.Add(previewSlot);
            // The preview is polled every 400 ms, because the child's output texture can appear,
            // change or vanish without any event here.
            container.schedule.Execute(RefreshPreview).Every(400);

            nameField = new TextField { value = groupName.Value };
            // Typing renames both the group and the child project.
            nameField.RegisterValueChangedCallback(evt =>
            {
                groupName.Value = evt.newValue;
                if (childProject != null)
                    childProject.projectName = evt.newValue;
            });
            // Pushes external name changes into the field without notifying, so the field's own
            // callback doesn't fire again.
            groupName.Subscribe(v => nameField.SetValueWithoutNotify(v)).AddTo(this);
            container.Add(nameField);

            var btnRow = new VisualElement();
            btnRow.style.flexDirection = FlexDirection.Row;
            btnRow.style.justifyContent = Justify.FlexEnd;
            btnRow.style.marginTop = 4;

            enterButton = new Button(EnterGroup) { text = "▶ Enter" };
            enterButton.style.flexGrow = 1f;
            enterButton.AddToClassList("view-passthrough");
            btnRow.Add(enterButton);

            moreButton = new Button(ShowMoreMenu) { text = "..." };
            moreButton.AddToClassList("view-passthrough");
            btnRow.Add(moreButton);

            container.Add(btnRow);

            convertButton = new Button(OnConvertClicked) { text = ConvertText };
            convertButton.style.marginTop = 2;
            container.Add(convertButton);

            // Runs again on label changes, so the title follows DisplayTitle, or stays the
            // definition name for a Custom Node.
            OnLabelChanged += RefreshDefinitionUI;

            GeneratedNode.AddContent(container);
            RefreshDefinitionUI();

            var pm = EdgeManager.instance?.ProjectManager;
            if (pm != null && !subscribedProjectChanged)
            {
                pm.OnProjectChanged += OnActiveProjectChanged;
                subscribedProjectChanged = true;
            }

            // Saved ports are recreated first, so edges can attach to their ids. The sync then
            // adds bridges; it returns early while there is no child project.
            RestoreBoundaryPortsFromData();
            SyncBoundaryPorts();
        }

        private void RestoreBoundaryPortsFromData()
        {
            // Recreates outer ports from saved data without bridges. Entries with a null or empty
            // guid are skipped, and ports that already exist are kept.
            if (GeneratedNode == null || data?.boundaryPorts == null) return;

            foreach (var info in data.boundaryPorts)
            {
                if (info == null || string.IsNullOrEmpty(info.guid)) continue;

                if (info.isFxChain)
                {
                    // The restored Fx ports get no subscriptions here. fxSubs stays null, so a
                    // later SyncFxFace adds them without creating the ports again.
                    if (info.isInput && fxChainIn == null) CreateFxPort(true);
                    if (!info.isInput && fxChainOut == null) CreateFxPort(false);
                    continue;
                }

                var map = info.isInput ? inPorts : outPorts;
                if (map.ContainsKey(info.guid)) continue;

                var direction = info.isInput ? PortDirection.Input : PortDirection.Output;
                var defaultLabel = info.isInput ? "In" : "Out";
                var dp = new DynamicPort<PassthroughWrapper>(defaultLabel, info.guid, direction);
                // Outer inputs accept one connection, matching the ports created in
                // SyncBoundaryPorts.
                if (info.isInput)
                    dp.Port.MaxConnections = 1;

                if (!string.IsNullOrEmpty(info.portTypeName))
                {
                    // An unresolvable type name leaves the port's default type.
                    var t = PortTypeNameResolver.Resolve(info.portTypeName);
                    if (t != null) dp.Port.DataType = t;
                }

                map[info.guid] = dp;
                GeneratedNode.AddDynamicPortRow(dp.Row, isOutput: !info.isInput);
            }
        }

        private void OnActiveProjectChanged(NodeProject active)
        {
            // Resyncs when the newly shown project contains this node, for example after returning
            // from editing the inside.
            if (active != null && active.modules != null && active.modules.Contains(this))
            {
                SyncBoundaryPorts();
            }
        }

        // ── Boundary port sync ───────────────────────

        public void SyncBoundaryPorts()
        {
            // Without a built node or a child project there is nothing to mirror. Restored ports
            // are kept as they are.
            if (GeneratedNode == null || childProject == null || childProject.modules == null)
                return;

            var allInPorts = childProject.modules.OfType<GroupInputModule>()
                .Where(m => m != null && !string.IsNullOrEmpty(m.Guid)).ToList();
            var allOutPorts = childProject.modules.OfType<GroupOutputModule>()
                .Where(m => m != null && !string.IsNullOrEmpty(m.Guid)).ToList();

            // The Fx face needs both labels. If only one exists, or neither, that boundary stays
            // in the regular lists and becomes an ordinary passthrough port, and any existing face
            // is torn down. For example, a child with FxIn but no FxOut shows an ordinary "FxIn"
            // input port.
            var fxIn = allInPorts.FirstOrDefault(gi => gi.Label == FxInLabel);
            var fxOut = allOutPorts.FirstOrDefault(go => go.Label == FxOutLabel);
            var faceComplete = fxIn != null && fxOut != null;
            if (faceComplete)
            {
                allInPorts.Remove(fxIn);
                allOutPorts.Remove(fxOut);
            }
            SyncFxFace(faceComplete ? fxIn : null, faceComplete ? fxOut : null);

            // The Guid sets list the ports that should remain. Everything else in the maps is
            // removed before missing ones are added.
            var wantIn = new HashSet<string>(allInPorts.Select(g => g.Guid));
            var wantOut = new HashSet<string>(allOutPorts.Select(g => g.Guid));

            // Remove stale
            RemoveStalePorts(inPorts, wantIn);
            RemoveStalePorts(outPorts, wantOut);

            // Add / update known
            foreach (var gi in allInPorts)
            {
                if (!inPorts.TryGetValue(gi.Guid, out var dp))
                {
                    dp = new DynamicPort<PassthroughWrapper>(gi.Label, gi.Guid, PortDirection.Input);
                    dp.Port.MaxConnections = 1;
                    inPorts[gi.Guid] = dp;
                    GeneratedNode.AddDynamicPortRow(dp.Row, isOutput: false);
                }
                // The label is refreshed on every sync, including for ports restored from data
                // with the default "In" or "Out" label.
                dp.SetLabel(gi.Label);

                // A bridge is added once per Guid. This also covers a port restored from data that
                // had no bridge until its boundary module was found.
                if (!portSubs.ContainsKey(gi.Guid))
                {
                    var cd = new CompositeDisposable();
                    portSubs[gi.Guid] = cd;
                    BridgeInput(dp, gi, cd);
                }
            }

            foreach (var go in allOutPorts)
            {
                if (!outPorts.TryGetValue(go.Guid, out var dp))
                {
                    dp = new DynamicPort<PassthroughWrapper>(go.Label, go.Guid, PortDirection.Output);
                    outPorts[go.Guid] = dp;
                    GeneratedNode.AddDynamicPortRow(dp.Row, isOutput: true);
                }
                dp.SetLabel(go.Label);

                if (!portSubs.ContainsKey(go.Guid))
                {
                    var cd = new CompositeDisposable();
                    portSubs[go.Guid] = cd;
                    BridgeOutput(dp, go, cd);
                }
            }

            // The port set may have changed, so edge subscriptions are rebuilt.
            EdgeManager.instance?.RefreshPortSubscriptions();
        }

        private void BridgeInput(DynamicPort<PassthroughWrapper> dp, GroupInputModule gi, CompositeDisposable cd)
        {
            // Outer value → inner boundary
            dp.Port.OnValueChanged.Subscribe(v => gi.PushValue(v)).AddTo(cd);

            // Outer connection removed → inner boundary reads nothing.
            dp.Port.ActiveConnectionCount.Pairwise()
                .Where(pair => pair.Previous > 0 && pair.Current == 0)
                .Subscribe(_ => gi.PushValue(null)).AddTo(cd);

            // Label change
            gi.label.Subscribe(l => dp.SetLabel(l)).AddTo(cd);

            // Type change (inner type changed → outer port adapts)
            void OnType(Type t) => dp.Port.DataType = t ?? typeof(object);
            // The handler is detached through cd, so disposing the bridge also unhooks the event.
            gi.OnTypeChanged += OnType;
            cd.Add(Disposable.Create(() => gi.OnTypeChanged -= OnType));

            // Initial sync
            if (gi.OutPort?.DataType is { } initType && initType != typeof(object))
                dp.Port.DataType = initType;
        }

        private void BridgeOutput(DynamicPort<PassthroughWrapper> dp, GroupOutputModule go, CompositeDisposable cd)
        {
            // Inner value → outer port. Pulses (Unit) are fired as events.
            go.InValue.Subscribe(v =>
            {
                // Unit values are fired as one-off events instead of being stored as the port
                // value.
                if (v is UniRx.Unit) dp.Port.FireEvent(v);
                else dp.Port.Value.SetValueAndForceNotify(v);
            }).AddTo(cd);

            // Inner disconnect → outer port clears
            go.InPort.ActiveConnectionCount.Pairwise()
                .Where(pair => pair.Previous > 0 && pair.Current == 0)
                .Subscribe(_ => dp.Port.Value.SetValueAndForceNotify(null)).AddTo(cd);

            // Label change
            go.label.Subscribe(l => dp.SetLabel(l)).AddTo(cd);

            // Type change
            void OnType(Type t) => dp.Port.DataType = t ?? typeof(object);
            go.OnTypeAdopted += OnType;
            cd.Add(Disposable.Create(() => go.OnTypeAdopted -= OnType));

            // Initial sync
            if (go.InPort?.DataType is { } initType && initType != typeof(object))
                dp.Port.DataType = initType;
        }

        private void RemoveStalePorts(Dictionary<string, DynamicPort<PassthroughWrapper>> map, HashSet<string> want)
        {
            // The stale keys are collected first, because the map is changed inside the loop.
            var stale = map.Keys.Where(k => !want.Contains(k)).ToList();
            foreach (var guid in stale)
            {
                if (map.TryGetValue(guid, out var dp))
                {
                    // Remove any edges
                    if (dp.Port != null)
                    {
                        // Edges are removed through the edge manager before the row is removed and
                        // the port disposed. The loop walks a snapshot of the connections.
                        foreach (var conn in dp.Port.Connections.ToList())
                            EdgeManager.instance?.RemoveConnection(conn);
                    }

                    GeneratedNode.RemoveDynamicPortRow(dp.Row);
                    dp.Dispose();
                }
                map.Remove(guid);

                // The bridge for the Guid is disposed as well, so no subscription keeps pushing
                // into a removed port.
                if (portSubs.TryGetValue(guid, out var cd))
                {
                    cd.Dispose();
                    portSubs.Remove(guid);
                }
            }
        }

        // ── Fx face (graph-internal Fx insertion) ─────────────────────
        // Present only when the child has both FxIn and FxOut boundaries.

        public const string FxInLabel = "FxIn";
        public const string FxOutLabel = "FxOut";
        /// <summary>
        /// Fixed port ids. They are also used as the guid of the saved Fx entries in boundaryPorts.
        /// </summary>
        private const string FxInPortID = "FxIn";
        private const string FxOutPortID = "FxOut";

        private DynamicPort<FxChainInput> fxChainIn;
        private DynamicPort<FxChainOutput> fxChainOut;
        private CompositeDisposable fxSubs;
        private GroupInputModule fxInModule;
        private GroupOutputModule fxOutModule;
        /// <summary>
        /// Created once and reused, so the same instance can be removed and added again by
        /// reference in the output chain.
        /// </summary>
        private GraphInsertStep graphInsertStep;
        /// <summary>
        /// An unpremultiplied copy of the incoming chain frame. It is pushed into the FxIn boundary
        /// as that boundary's value.
        /// </summary>
        private RenderTexture mailboxIn;
        /// <summary>
        /// Set when the mailbox or the boundary changed and the mailbox must be pushed again on the
        /// next Update.
        /// </summary>
        private bool mailboxDirty;
        /// <summary>
        /// The previous mailbox after a size change. It is kept alive until the replacement has
        /// been pushed, because the boundary may still be showing it.
        /// </summary>
        private RenderTexture retiredMailbox;

        /// <summary>Whether the Group currently has the paired Fx boundaries and therefore shows a Fx face.</summary>
        public bool HasFxFace => fxChainIn != null && fxChainOut != null;

        /// <summary>The face's input Port (Null when there is no face).</summary>
        public Port OuterFxInPort => fxChainIn?.Port;

        /// <summary>The face's output Port (Null when there is no face).</summary>
        public Port OuterFxOutPort => fxChainOut?.Port;

        /// <summary>The paired Fx boundary inside the child (Null without a face).</summary>
        public GroupInputModule FxInBoundary => fxInModule;

        /// <summary>The paired Fx boundary inside the child (Null without a face).</summary>
        public GroupOutputModule FxOutBoundary => fxOutModule;

        /// <summary>
        /// Called by SyncBoundaryPorts with both boundaries, or with nulls to remove the face. The
        /// subscriptions are set up only once per face, while the boundary references are updated
        /// on every call.
        /// </summary>
        private void SyncFxFace(GroupInputModule gi, GroupOutputModule go)
        {
            if (gi == null || go == null)
            {
                TearDownFxFace();
                return;
            }

            // A different boundary replaced the previous one: clear the old one.
            if (fxInModule != null && fxInModule != gi)
                fxInModule.PushValue(null);
            if (fxInModule != gi && mailboxIn != null)
                mailboxDirty = true;

            fxInModule = gi;
            fxOutModule = go;

            graphInsertStep ??= new GraphInsertStep(this);

            if (fxChainIn == null) CreateFxPort(isInput: true);
            if (fxChainOut == null) CreateFxPort(isInput: false);

            if (fxSubs != null) return;
            fxSubs = new CompositeDisposable();

            fxChainIn.Wrapper.OnStepsAdd
                .Subscribe(steps =>
                {
                    // The insert step is removed, the new upstream steps are added, and then the
                    // insert step is added again. This way the steps reach the output chain before
                    // the graph insert is added back.
                    var marker = new List<IFxChainStep> { graphInsertStep };
                    fxChainOut.Wrapper.OnRemove(marker);
                    fxChainOut.Wrapper.OnAdd(steps);
                    fxChainOut.Wrapper.OnAdd(marker);
                })
                .AddTo(fxSubs);

            fxChainIn.Wrapper.OnStepsRemove
                .Subscribe(steps =>
                {
                    fxChainOut.Wrapper.OnRemove(steps);
                    // When the input has no cached enable state, Fx is re-enabled on the output
                    // side after steps are removed.
                    if (!fxChainIn.Wrapper.CachedFxEnable.HasValue)
                        fxChainOut.Wrapper.OnFxEnableChanged(true);
                })
                .AddTo(fxSubs);

            fxChainIn.Wrapper.OnFxEnableChanged
                .Subscribe(enable => fxChainOut.Wrapper.OnFxEnableChanged(enable))
                .AddTo(fxSubs);

            // A disconnected input re-enables Fx downstream, so an earlier disable doesn't
            // persist.
            fxChainIn.Wrapper.OnDisconnect
                .Subscribe(_ => fxChainOut.Wrapper.OnFxEnableChanged(true))
                .AddTo(fxSubs);

            // The insert step is added whenever the output goes from no edges to one.
            fxChainOut.Port.ActiveConnectionCount.Pairwise()
                .Where(pair => pair.Previous == 0 && pair.Current > 0)
                .Subscribe(_ => fxChainOut.Wrapper.OnAdd(new List<IFxChainStep> { graphInsertStep }))
                .AddTo(fxSubs);

            // Chain captured before the subscriptions: replay it.
            var preexisting = fxChainIn.Wrapper.CachedSteps;
            if (preexisting != null && preexisting.Count > 0)
                fxChainOut.Wrapper.OnAdd(new List<IFxChainStep>(preexisting));

            if (fxChainIn.Wrapper.CachedFxEnable is { } enable)
                fxChainOut.Wrapper.OnFxEnableChanged(enable);

            // Output port already connected: add the insert step right away.
            if (fxChainOut.Port.ActiveConnectionCount.Value > 0)
                fxChainOut.Wrapper.OnAdd(new List<IFxChainStep> { graphInsertStep });

            // A mailbox that already exists is pushed to the (possibly new) FxIn module on the
            // next Update.
            if (mailboxIn != null) mailboxDirty = true;
        }

        private void CreateFxPort(bool isInput)
        {
            if (isInput)
            {
                fxChainIn = new DynamicPort<FxChainInput>("In", FxInPortID, PortDirection.Input);
                GeneratedNode.AddDynamicPortRow(fxChainIn.Row, isOutput: false);
            }
            else
            {
                fxChainOut = new DynamicPort<FxChainOutput>("Out", FxOutPortID, PortDirection.Output);
                // Single consumer
                fxChainOut.Port.MaxConnections = 1;
                GeneratedNode.AddDynamicPortRow(fxChainOut.Row, isOutput: true);
            }
        }

        /// <summary>
        /// Safe to call with no face present; each part is checked for null first.
        /// </summary>
        private void TearDownFxFace()
        {
            // Reset the inner boundary before dropping the reference.
            if (fxInModule != null) fxInModule.PushValue(null);
            fxInModule = null;
            fxOutModule = null;
            fxSubs?.Dispose();
            fxSubs = null;
            DisposeFxPort(ref fxChainIn);
            DisposeFxPort(ref fxChainOut);
            if (mailboxIn != null)
            {
                mailboxIn.Release();
                UnityEngine.Object.Destroy(mailboxIn);
                mailboxIn = null;
            }
            ReleaseRetiredMailbox();
            mailboxDirty = false;
        }

        /// <summary>Releases a mailbox replaced while rendering (see RenderInsert).</summary>
        private void ReleaseRetiredMailbox()
        {
            if (retiredMailbox == null) return;
            retiredMailbox.Release();
            UnityEngine.Object.Destroy(retiredMailbox);
            retiredMailbox = null;
        }

        /// <summary>
        /// Takes the field by ref so the caller's field is set to null. Edges are removed first,
        /// and the row removal tolerates a node that isn't built.
        /// </summary>
        private void DisposeFxPort<T>(ref DynamicPort<T> dp) where T : IPortWrapper, new()
        {
            if (dp == null) return;

            if (dp.Port != null)
            {
                foreach (var conn in dp.Port.Connections.ToList())
                    EdgeManager.instance?.RemoveConnection(conn);
            }

            GeneratedNode?.RemoveDynamicPortRow(dp.Row);
            dp.Dispose();
            dp = null;
        }

        /// <summary>
        /// Pushes the mailbox into the Fx input boundary once per frame after it changed,
        /// and releases a retired mailbox once nothing is pending.
        /// </summary>
        private void Update()
        {
            // The mailbox is pushed only when it is dirty. A texture that is merely rewritten in
            // place isn't pushed every frame.
            if (mailboxDirty && fxInModule != null && mailboxIn != null)
            {
                fxInModule.PushValue(mailboxIn);
                mailboxDirty = false;
            }
            // The retired mailbox is freed only once the replacement has been pushed, that is,
            // once nothing is pending.
            if (!mailboxDirty) ReleaseRetiredMailbox();
        }

        // ── Graph-internal Fx (this Group *is* the Fx layer) ─────────

        private sealed class GraphInsertStep : IFxChainStep
        {
            private readonly GroupModule owner;

            public GraphInsertStep(GroupModule owner) { this.owner = owner; }

            /// <summary>
            /// The child works with unpremultiplied colour, so its result is premultiplied into the
            /// chain's destination. Without a result, the frame passes through unchanged.
            /// </summary>
            public void Blit(RenderTexture source, RenderTexture destination)
            {
                var result = owner != null ? owner.RenderInsert(source) : null;
                if (result == null)
                {
                    // No result: the source passes through untouched.
                    Graphics.Blit(source, destination);
                    return;
                }
                AlphaConvert.Premultiply(result, destination);
            }
        }

        private int lastInsertFrame = -1;
        private bool warnedMultiDrive;

        /// <summary>Feeds the source into the inner graph for one Fx chain per frame; further chains
        /// in the same frame pass through.</summary>
        private RenderTexture RenderInsert(RenderTexture source)
        {
            // Returns null, which means pass through, for a null source, for a second chain in the
            // same frame, when nothing feeds the FxOut boundary, or when its value isn't a
            // RenderTexture.
            if (source == null) return null;

            // Only the first chain in a frame drives the inner graph. Later ones pass through, and
            // the warning is logged once for the module's lifetime.
            if (lastInsertFrame == Time.frameCount)
            {
                if (!warnedMultiDrive)
                {
                    warnedMultiDrive = true;
                    UnityEngine.Debug.LogWarning(
                        $"[GraphInsert:{groupName.Value}] このグループのエフェクトが複数の Fx チェーンから駆動されています。" +
                        "効果は最初のチェーンにのみ適用され、他は素通しになります（複数レイヤーに掛けたい場合はグループを複製してください）");
                }
                return null;
            }
            lastInsertFrame = Time.frameCount;

            // The mailbox is reallocated whenever the source size differs. For example, going from
            // 1920x1080 to 1280x720 retires the old texture and creates a new 1280x720 one marked
            // dirty.
            if (mailboxIn == null || mailboxIn.width != source.width || mailboxIn.height != source.height)
            {
                // Size changed: the old mailbox is retired until the next push.
                if (mailboxIn != null) { ReleaseRetiredMailbox(); retiredMailbox = mailboxIn; }

                mailboxIn = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "Graph Insert Mailbox"
                };
                mailboxIn.wrapMode = TextureWrapMode.Repeat;
                mailboxIn.Create();
                mailboxDirty = true;
            }
            // Written every frame. The boundary already holds this texture, so a new push happens
            // only when it is dirty.
            AlphaConvert.Unpremultiply(source, mailboxIn);

            var consumer = fxOutModule != null ? fxOutModule.InPort : null;
            if (consumer == null || consumer.ActiveConnectionCount.Value <= 0) return null;
            // Reads whatever texture the inner graph currently feeds into the FxOut boundary.
            var output = consumer.Value?.Value as RenderTexture;
            if (output == null) return null;
            return output;
        }

        private void RefreshPreview()
        {
            if (previewSlot == null) return;
            var source = ResolvePreviewTexture();
            if (source == null)
            {
                previewSlot.style.display = DisplayStyle.None;
                shownPreview = null;
                return;
            }

            previewSlot.style.display = DisplayStyle.Flex;
            // The texture is set only when its identity changes, not on every poll.
            if (source != shownPreview)
            {
                NodePreviewUI.SetTexture(previewBox, source);
                shownPreview = source;
            }
        }

        /// <summary>The image shown as the Group's preview: a connected output boundary first, then a Media Out.</summary>
        private RenderTexture ResolvePreviewTexture()
        {
            if (childProject?.modules == null) return null;
            // The first output boundary with an edge and a RenderTexture value wins. Only if there
            // is none is a MediaOutModule preview used.
            foreach (var module in childProject.modules)
            {
                if (module is GroupOutputModule output
                    && output.InPort is { } port
                    && port.ActiveConnectionCount.Value > 0)
                {
                    if (port.Value?.Value is RenderTexture tex && tex != null) return tex;
                }
            }
            foreach (var module in childProject.modules)
            {
                if (module is MediaOutModule media && media.PreviewTexture != null)
                    return media.PreviewTexture;
            }
            return null;
        }

        public override void RefreshFromData()
        {
            // Forces a notification so the name field and subscribers refresh even if the value is
            // the same.
            groupName.SetValueAndForceNotify(data.groupName);
        }

        // ── Save ─────────────────────────────────────

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Keeps the base class's data object and writes the current name into it.
            data = (GroupModuleData)md;
            data.groupName = groupName.Value;

            // Syncing first makes the saved port list match the child as it is now.
            SyncBoundaryPorts();

            // Save boundary port list
            data.boundaryPorts = new List<BoundaryPortInfo>();
            foreach (var kv in inPorts)
                data.boundaryPorts.Add(MakeBoundaryInfo(kv.Key, true, kv.Value));
            foreach (var kv in outPorts)
                data.boundaryPorts.Add(MakeBoundaryInfo(kv.Key, false, kv.Value));
            // Fx face ports are saved under their fixed ids with the FxChainChangedData type name
            // and the isFxChain flag.
            if (fxChainIn != null)
                data.boundaryPorts.Add(new BoundaryPortInfo
                {
                    guid = FxInPortID, isInput = true,
                    portTypeName = typeof(FxChainChangedData).AssemblyQualifiedName, isFxChain = true,
                });
            if (fxChainOut != null)
                data.boundaryPorts.Add(new BoundaryPortInfo
                {
                    guid = FxOutPortID, isInput = false,
                    portTypeName = typeof(FxChainChangedData).AssemblyQualifiedName, isFxChain = true,
                });

            md = data;
            return md;
        }

        /// <summary>
        /// An untyped (object) port saves a null type name, so restoring leaves that port's default
        /// type.
        /// </summary>
        private static BoundaryPortInfo MakeBoundaryInfo(string guid, bool isInput, DynamicPort<PassthroughWrapper> dp)
        {
            var dataType = dp?.Port?.DataType;
            return new BoundaryPortInfo
            {
                guid = guid,
                isInput = isInput,
                portTypeName = dataType == null || dataType == typeof(object)
                    ? null : dataType.AssemblyQualifiedName,
            };
        }

        // ── Cleanup ──────────────────────────────────

        protected override void OnModuleDestroy()
        {
            // Unregisters from CustomNodeSync before any state is torn down.
            CustomNodeSync.Unregister(this);

            var pm = EdgeManager.instance?.ProjectManager;
            if (pm != null && subscribedProjectChanged)
            {
                pm.OnProjectChanged -= OnActiveProjectChanged;
                subscribedProjectChanged = false;
            }

            // Subscriptions are disposed before the ports they push into.
            foreach (var cd in portSubs.Values) cd.Dispose();
            portSubs.Clear();

            foreach (var dp in inPorts.Values) dp.Dispose();
            foreach (var dp in outPorts.Values) dp.Dispose();
            inPorts.Clear();
            outPorts.Clear();

            // Resets the Fx boundary and frees the mailbox textures.
            TearDownFxFace();

            // Tear down child project.
            if (childProject != null && EdgeManager.instance != null)
            {
                // The child project is owned by this group and is deleted with it.
                EdgeManager.instance.ProjectManager?.DeleteProject(childProject);
            }
        }
    }
}
