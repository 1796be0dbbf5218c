/*
 * Selects one file path from the virtual file system by index and publishes it, with the item
 * count, through the output ports. The list comes from the selected folder, or from all contents
 * when the folder guid is empty. The index input, the trigger input, the node field and the
 * control field all feed UpdateOutput, which wraps the index into range. Changing
 * selectedFolderGuid resets the index, recounts and recomputes; currentPath and itemCount then
 * push to the ports through their subscriptions. Two folder dropdowns, one on the node and one in
 * the control UI, follow selectedFolderGuid without triggering their own callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SymeVex.Content;
using SymeVex.UIToolkit;
using SymeVex.VirtualFileSystem;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation", "MediaBrowserIndex", "Media Browser Index", 0)]
    public class MediaBrowserIndexModule : Module
    {
        [InputPort("Index", "Index", 0)]
        public IntInput indexInput = new IntInput(false);

        [InputPort("Trigger", "Trigger", 1)]
        public TriggerInput triggerInput = new TriggerInput(true);

        [OutputPort("Path", "File Path", 0)]
        public StringOutput pathOutput = new StringOutput();

        [OutputPort("Count", "Item Count", 1)]
        public IntOutput countOutput = new IntOutput();

        /// <summary>
        /// Raw index as entered or received. It is not wrapped, so it may be negative or past the
        /// end; only UpdateOutput maps it into range.
        /// </summary>
        public ReactiveProperty<int> currentIndex = new ReactiveProperty<int>(0);
        
        [Endpoint("folder", "Folder", 0, Options = nameof(FolderOptions))]
        public ReactiveProperty<string> selectedFolderGuid = new ReactiveProperty<string>("");

        /// <summary>
        /// currentPath and itemCount are the values the ports carry; SetupEvent forwards every
        /// change to pathOutput and countOutput.
        /// </summary>
        public ReactiveProperty<string> currentPath = new ReactiveProperty<string>("");
        public ReactiveProperty<int> itemCount = new ReactiveProperty<int>(0);

        [Serializable]
        public class MediaBrowserIndexModuleData : PolymorphicModuleData
        {
            public int index = 0;
            [NotPackageDependency("MediaBrowser のフォルダの ID で、パスではない")]
            public string folderGuid = "";
        }

        [SerializeField] private MediaBrowserIndexModuleData moduleDataInternal;

        private VirtualFileSystemManager vfsManager;

        /// <summary>
        /// A new module starts on "All" with index 0.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            moduleDataInternal = new MediaBrowserIndexModuleData();
            moduleDataInternal.moduleType = ModuleType.Normal;
            moduleDataInternal.moduleID = id;
            moduleDataInternal.index = 0;
            moduleDataInternal.folderGuid = "";
            return moduleDataInternal;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<MediaBrowserIndexModuleData>(
                baseData, rawJson, out var data
            ))
            {
                // The saved index is applied raw and wrapped only when UpdateOutput runs;
                // moduleData is assigned last, after the outputs are recomputed.
                moduleDataInternal = data;
                // The folder goes first: its change resets the index, which the saved one replaces.
                selectedFolderGuid.Value = moduleDataInternal.folderGuid;
                currentIndex.Value = moduleDataInternal.index;
                UpdateOutput();
                moduleData = moduleDataInternal;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Fetched here and in InitCustomUI. While it is null, every folder lookup yields an
            // empty list and the path is empty.
            vfsManager = FindObjectOfType<VirtualFileSystemManager>();

            indexInput
                .OnIntChanged
                .Subscribe(value =>
                {
                    currentIndex.Value = value;
                    UpdateOutput();
                })
                .AddTo(this);

            // A trigger recomputes with the same index, which picks up files added to or removed
            // from the folder since the last update.
            triggerInput
                .OnTriggerChanged
                .Subscribe(_ =>
                {
                    UpdateOutput();
                })
                .AddTo(this);

            // フォルダ選択変更時に出力を再計算
            selectedFolderGuid
                .Subscribe(_ =>
                {
                    currentIndex.Value = 0;  // フォルダ変更時はインデックスをリセット
                    UpdateItemCount();
                    UpdateOutput();
                })
                .AddTo(this);

            // A ReactiveProperty does not re-notify an equal value, so the ports receive a path or
            // count only when it changes, plus the current one when this subscribes.
            currentPath
                .Subscribe(path => pathOutput.OnNext(path))
                .AddTo(this);

            itemCount
                .Subscribe(count => countOutput.OnNext(count))
                .AddTo(this);

            // 初期値設定
            currentIndex.SetValueAndForceNotify(moduleDataInternal.index);
            // SetValueAndForceNotify runs the subscriptions above even when the value is
            // unchanged, so the folder handler recounts and recomputes the outputs once at setup.
            selectedFolderGuid.SetValueAndForceNotify(moduleDataInternal.folderGuid);
        }

        private void UpdateItemCount()
        {
            var folderContents = GetCurrentFolderContents();
            itemCount.Value = folderContents.Count;
        }

        /// <summary>
        /// Recounts on every call because the folder contents may have changed since the last one.
        /// Example with 5 items: index 12 gives 12 % 5 = 2; index -7 gives -2, and adding 5 makes
        /// it 3, so negative indexes count back from the end.
        /// </summary>
        private void UpdateOutput()
        {
            var folderContents = GetCurrentFolderContents();
            itemCount.Value = folderContents.Count;

            // An empty or missing folder clears the path here instead of reaching the modulo below
            // with a zero count.
            if (folderContents.Count == 0)
            {
                currentPath.Value = "";
                return;
            }

            int index = currentIndex.Value % folderContents.Count;
            if (index < 0) index += folderContents.Count;

            var content = folderContents[index];
            currentPath.Value = GetFilePath(content);
        }

        /// <summary>
        /// Only these six content types carry a path here. Any other type, or a null filePath,
        /// yields an empty string, which the labels show as "No file" or "None".
        /// </summary>
        private string GetFilePath(PolymorphicContentData content)
        {
            switch (content)
            {
                case HapContent hap: return hap.filePath ?? "";
                case VideoContent video: return video.filePath ?? "";
                case VLCContent vlc: return vlc.filePath ?? "";
                case ImageContent image: return image.filePath ?? "";
                case ShaderContent shader: return shader.filePath ?? "";
                case TempContent temp: return temp.filePath ?? "";
                default: return "";
            }
        }

        /// <summary>
        /// Returns a new list on each call. An empty guid means all VFS contents. A guid that
        /// matches no folder, such as one saved before the folder was deleted, gives an empty list
        /// rather than falling back to all contents.
        /// </summary>
        private List<PolymorphicContentData> GetCurrentFolderContents()
        {
            if (vfsManager == null || vfsManager.VFS == null)
            {
                return new List<PolymorphicContentData>();
            }

            if (string.IsNullOrEmpty(selectedFolderGuid.Value))
            {
                return vfsManager.VFS.contents.Values.ToList();
            }

            var selectedFolder = vfsManager.VFS.folders
                .FirstOrDefault(f => f.guid == selectedFolderGuid.Value);

            if (selectedFolder == null)
            {
                return new List<PolymorphicContentData>();
            }

            return vfsManager.GetFolderContents(selectedFolder);
        }

        /// <summary>
        /// Position 0 is always the "All" entry with an empty guid, matching the empty-guid case in
        /// GetCurrentFolderContents. Folders follow in VFS order, so an option's index equals its
        /// position in any choice list built from the same call.
        /// </summary>
        private List<(string guid, string name)> GetFolderOptions()
        {
            List<(string guid, string name)> options = new List<(string, string)>();
            options.Add(("", "All"));

            if (vfsManager?.VFS?.folders != null)
            {
                foreach (var folder in vfsManager.VFS.folders)
                {
                    options.Add((folder.guid, folder.name));
                }
            }

            return options;
        }

        /// <summary>
        /// Named by the Endpoint attribute on selectedFolderGuid as the option source for its
        /// control; each option pairs a guid with its display name.
        /// </summary>
        private List<ControlOption> FolderOptions
        {
            get
            {
                return GetFolderOptions().Select(o => new ControlOption(o.guid, o.name)).ToList();
            }
        }

        /// <summary>
        /// Sets only the shown value, without notify, so the dropdown's change callback does not
        /// write selectedFolderGuid back. A null guid is treated as "All", and a guid with no
        /// matching option leaves the dropdown as it is.
        /// </summary>
        private void SyncFolderDropdownValue(DropdownField dropdown, string guid)
        {
            if (dropdown == null) return;
            var options = GetFolderOptions();
            var index = options.FindIndex(o => o.guid == (guid ?? ""));
            if (index < 0) return;
            dropdown.SetValueWithoutNotify(options[index].name);
        }

        public override void InitCustomUI()
        {
            vfsManager = FindObjectOfType<VirtualFileSystemManager>();

            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // Folder Dropdown
            var folderOptions = GetFolderOptions();
            var folderChoices = folderOptions.Select(o => o.name).ToList();

            // Starts at index 0, the "All" entry, which also stays when the saved guid no longer
            // matches any folder.
            folderDropdown = new DropdownField("Folder", folderChoices, 0);

            if (!string.IsNullOrEmpty(moduleDataInternal.folderGuid))
            {
                int savedIndex = folderOptions.FindIndex(o => o.guid == moduleDataInternal.folderGuid);
                if (savedIndex >= 0)
                {
                    folderDropdown.SetValueWithoutNotify(folderChoices[savedIndex]);
                    selectedFolderGuid.Value = moduleDataInternal.folderGuid;
                }
            }

            // Choices are matched by display name, so if two folders share a name, the first one's
            // guid is taken.
            folderDropdown.RegisterValueChangedCallback(evt =>
            {
                int index = folderDropdown.choices.IndexOf(evt.newValue);
                var currentOptions = GetFolderOptions();
                // The bound guards against choices that no longer match the current option list.
                if (index >= 0 && index < currentOptions.Count)
                {
                    selectedFolderGuid.Value = currentOptions[index].guid;
                }
            });

            // ポインタが乗った時点で最新のフォルダ一覧を反映
            folderDropdown.RegisterCallback<PointerEnterEvent>(evt =>
            {
                RefreshFolderDropdown();
            });

            // Editor Dropdown・Control Dropdown 等からフォルダが変わったら UIToolkit Dropdown に反映
            selectedFolderGuid
                .Subscribe(guid => SyncFolderDropdownValue(folderDropdown, guid))
                .AddTo(this);

            container.Add(folderDropdown);
            // 実行時 Control との座標合わせ用マーカー
            ControlEndpointAnchors.Register(this, "folder", folderDropdown);

            // Index Field
            var indexField = new IntegerField("Index", 1000);
            // The 1000 passed to IntegerField is its maximum text length, not a range limit; any
            // int is accepted and wrapped later.
            indexField.value = currentIndex.Value;
            indexField.RegisterValueChangedCallback(evt =>
            {
                currentIndex.Value = evt.newValue;
                UpdateOutput();
            });
            // Writing back without notify keeps the field in step with the other index sources
            // without re-entering its own callback.
            currentIndex.Subscribe(value => indexField.SetValueWithoutNotify(value)).AddTo(this);
            container.Add(indexField);

            // Count Label
            var countLabel = new Label();
            countLabel.style.fontSize = 10;
            countLabel.style.color = new Color(0.7f, 0.7f, 0.7f);
            itemCount.Subscribe(count => countLabel.text = $"Count: {count}").AddTo(this);
            container.Add(countLabel);

            // Path Label
            var pathLabel = new Label();
            pathLabel.style.fontSize = 9;
            pathLabel.style.overflow = Overflow.Hidden;
            pathLabel.style.textOverflow = TextOverflow.Ellipsis;
            pathLabel.style.maxWidth = 150;
            // Shows only the file name; the control UI shows the full path.
            currentPath.Subscribe(path =>
            {
                pathLabel.text = string.IsNullOrEmpty(path) ? "No file" : System.IO.Path.GetFileName(path);
            }).AddTo(this);
            container.Add(pathLabel);

            GeneratedNode.AddContent(container);

            // Fills the count label from the folder lookup now that the VFS manager is known.
            UpdateItemCount();
        }

        private DropdownField folderDropdown;

        /// <summary>
        /// Replaces the choices with the current folder names. If the selected name is gone, the
        /// dropdown keeps its old text and selectedFolderGuid is not changed.
        /// </summary>
        private void RefreshFolderDropdown()
        {
            if (folderDropdown == null) return;

            // 最新のフォルダ名リスト
            var choices = GetFolderOptions().Select(o => o.name).ToList();
            string current = folderDropdown.value;

            folderDropdown.choices = choices;

            // 現在選択中の値が新しい選択肢に存在していれば維持
            if (choices.Contains(current))
            {
                folderDropdown.SetValueWithoutNotify(current);
            }
        }


        /// <summary>
        /// コントロールノード選択時に表示する UI を作成
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            // Builds a separate panel on each call. Its subscriptions are tied to the module's
            // lifetime, not to the returned element.
            var rootElement = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Column
                }
            };

            // Folder Dropdown
            var folderRow = new VisualElement();
            folderRow.style.flexDirection = FlexDirection.Row;
            folderRow.style.marginBottom = 8;

            var folderLabel = new Label("Folder:");
            folderLabel.style.width = 60;
            folderRow.Add(folderLabel);

            var folderOptions = GetFolderOptions();
            var folderChoices = folderOptions.Select(o => o.name).ToList();

            var controlDropdown = new DropdownField(folderChoices, 0)
            {
                style =
                {
                    flexGrow = 1
                }
            };

            if (!string.IsNullOrEmpty(selectedFolderGuid.Value))
            {
                int savedIndex = folderOptions.FindIndex(o => o.guid == selectedFolderGuid.Value);
                if (savedIndex >= 0)
                {
                    controlDropdown.SetValueWithoutNotify(folderChoices[savedIndex]);
                }
            }

            // Uses the folderOptions captured when the panel was built, since this dropdown's
            // choices are never refreshed. The node dropdown is mirrored without notify so it does
            // not set the guid a second time.
            controlDropdown.RegisterValueChangedCallback(evt =>
            {
                int index = controlDropdown.choices.IndexOf(evt.newValue);
                if (index >= 0 && index < folderOptions.Count)
                {
                    selectedFolderGuid.Value = folderOptions[index].guid;
                    folderDropdown?.SetValueWithoutNotify(evt.newValue);
                }
            });

            // 外部（Editor のフォルダ選択等）から値が変わったらこのドロップダウンも追従
            selectedFolderGuid
                .Subscribe(guid => SyncFolderDropdownValue(controlDropdown, guid))
                .AddTo(this);

            folderRow.Add(controlDropdown);
            rootElement.Add(folderRow);

            // Index Row
            var indexRow = new VisualElement();
            indexRow.style.flexDirection = FlexDirection.Row;
            indexRow.style.marginBottom = 4;

            var indexLabel = new Label("Index:");
            indexLabel.style.width = 60;
            indexRow.Add(indexLabel);

            var indexField = new IntegerField();
            indexField.value = currentIndex.Value;
            indexField.style.flexGrow = 1;
            indexField.RegisterValueChangedCallback(evt =>
            {
                currentIndex.Value = evt.newValue;
                UpdateOutput();
            });
            currentIndex.Subscribe(value => indexField.SetValueWithoutNotify(value)).AddTo(this);
            indexRow.Add(indexField);

            rootElement.Add(indexRow);

            // Count Row
            var countRow = new VisualElement();
            countRow.style.flexDirection = FlexDirection.Row;
            countRow.style.marginBottom = 4;

            var countLabel = new Label("Count:");
            countLabel.style.width = 60;
            countRow.Add(countLabel);

            var countValueLabel = new Label();
            itemCount.Subscribe(count => countValueLabel.text = $"{count}").AddTo(this);
            countRow.Add(countValueLabel);

            rootElement.Add(countRow);

            // Path Row
            var pathRow = new VisualElement();
            pathRow.style.flexDirection = FlexDirection.Row;

            var pathLabel = new Label("Path:");
            pathLabel.style.width = 60;
            pathRow.Add(pathLabel);

            var pathValueLabel = new Label();
            pathValueLabel.style.flexGrow = 1;
            pathValueLabel.style.overflow = Overflow.Hidden;
            pathValueLabel.style.textOverflow = TextOverflow.Ellipsis;
            currentPath.Subscribe(path =>
            {
                pathValueLabel.text = string.IsNullOrEmpty(path) ? "None" : path;
            }).AddTo(this);
            pathRow.Add(pathValueLabel);

            rootElement.Add(pathRow);

            return rootElement;
        }

        /// <summary>
        /// Copies the live index and folder guid into the passed data, so the returned data
        /// reflects the current selection; the cast throws if md is another data type.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            moduleDataInternal = (MediaBrowserIndexModuleData)md;
            moduleDataInternal.index = currentIndex.Value;
            moduleDataInternal.folderGuid = selectedFolderGuid.Value;
            md = moduleDataInternal;
            return md;
        }
    }
}
