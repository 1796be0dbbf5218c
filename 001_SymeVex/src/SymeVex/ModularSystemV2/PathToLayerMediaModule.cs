/*
 * Turns a file path arriving on a string input port into layer content and sends it to a chosen
 * layer. Each non-empty path starts an analysis that picks video, image or shader handling by
 * extension; video files are probed through FFmpegHelper first, while images and shaders are built
 * directly. The target layer comes from the layer port binding, the node dropdown, the app panel
 * dropdown or the control endpoint, and all of them end up in targetLayerAPI, which is saved as a
 * GUID. With no explicit target, content goes to a preview-selected layer, else to the first
 * layer. Progress is published through statusText and lastFilePath, which both UIs subscribe to. A
 * newer path cancels the analysis still running for an older one through analysisCts.
 */
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.Content.FFmpeg;
using SymeVex.Layer;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "PathToLayerMedia", "Path To Layer Media", 1, "PathToLayerMedia", false)]
    public class PathToLayerMediaModule : Module
    {
        // --- UI 端口 ---
        [InputPort("Layer", "Layer", -1)]
        public LayerInput layerInput = new LayerInput();

        /// <summary>
        /// Each non-empty string this port emits starts a new analysis in SetupEvent; null or empty
        /// strings are ignored.
        /// </summary>
        [InputPort("FilePath", "File Path", 0)]
        public StringInput filePathInput = new StringInput(false);

        // 模块数据
        [SerializeField]
        private PathToLayerMediaModuleData moduleDataInternal;

        // UI widget references
        DropdownField layerDropdown = null;

        // 运行时状态
        List<ILayerAPI> layerApis = new List<ILayerAPI>();
        /// <summary>
        /// Explicit target layer. Null means "Auto", and SendToLayerAsync then falls back to other
        /// layers. Its GUID is what GetDerivedModuleData saves.
        /// </summary>
        ILayerAPI targetLayerAPI = null;
        /// <summary>
        /// True when the layer port is connected but its resolved GUID matches no current layer. In
        /// that case SendToLayerAsync skips sending instead of using the Auto fallback.
        /// </summary>
        bool portNoneSelected = false;

        // 可序列化的选择状态
        [NotAppSettable]
        public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);

        // 当前文件路径
        public ReactiveProperty<string> lastFilePath = new ReactiveProperty<string>("");

        // 状态文本
        public ReactiveProperty<string> statusText = new ReactiveProperty<string>("Ready");

        // 后台分析控制
        private CancellationTokenSource analysisCts;

        // 支持的视频格式
        private static readonly string[] VideoExtensions = new[]
        {
            ".mp4", ".mov", ".avi", ".mkv", ".webm", ".flv", ".wmv", ".m4v", ".mpg", ".mpeg"
        };

        // 支持的图片格式
        private static readonly string[] ImageExtensions = new[]
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tiff"
        };

        // 支持的着色器格式
        private static readonly string[] ShaderExtensions = new[]
        {
            ".hlsl"
        };

        // ------------------------------------------------------------------
        //  初始化模块数据
        // ------------------------------------------------------------------
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A fresh module starts with an empty GUID and path, which means Auto target and no
            // file.
            moduleDataInternal = new PathToLayerMediaModuleData();
            moduleDataInternal.moduleType = ModuleType.Normal;
            moduleDataInternal.moduleID = id;
            moduleDataInternal.layerGUID = "";
            moduleDataInternal.lastFilePath = "";
            return moduleDataInternal;
        }

        // ------------------------------------------------------------------
        //  从持久化加载数据
        // ------------------------------------------------------------------
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // If the cast fails, the method returns false and the current data stays as it was.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out PathToLayerMediaModuleData derived))
            {
                moduleDataInternal = derived;
                // Only the labels are restored here. Setting lastFilePath does not go through
                // filePathInput, so the file is not analysed or sent again. The saved layer GUID
                // is applied later, in SetupEvent and InitCustomUI.
                lastFilePath.Value = moduleDataInternal.lastFilePath;
                // Points the base moduleData at the same loaded instance, so both fields refer to
                // one object.
                moduleData = moduleDataInternal;
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        //  模块事件绑定
        // ------------------------------------------------------------------
        protected override void SetupEvent()
        {
            // Fills layerApis before anything else so the GUID lookup further down has a list to
            // search.
            UpdateLayerAPIs();

            // 绑定 Layer 端口
            LayerTargetPort.Bind(layerInput, () =>
            {
                UpdateLayerAPIs();
                return layerApis;
            }, SelectLayerByGuid, () =>
            {
                return layerDropdown;
            }).AddTo(this);

            // 监听 Layer 端口连接状态
            layerInput.Connected.Subscribe(connected =>
            {
                // On disconnect the None flag is cleared, so the Auto fallback applies again.
                if (!connected)
                {
                    portNoneSelected = false;
                    return;
                }

                // Resolves the port value to a GUID. If no current layer has that GUID,
                // GetIndexByGUID returns -1 and sends are skipped. This handler does not change
                // targetLayerAPI itself.
                string targetGuid = LayerTargetPort.Resolve(layerInput.Value, () =>
                {
                    UpdateLayerAPIs();
                    return layerApis;
                });
                portNoneSelected = GetIndexByGUID(targetGuid) < 0;
            }).AddTo(this);

            // 监听文件路径变化
            filePathInput.OnStringChanged.Subscribe(path =>
            {
                // Each path is fired and forgotten; overlapping calls are handled by the
                // cancellation at the start of ProcessFilePathAsync.
                if (!string.IsNullOrEmpty(path))
                {
                    ProcessFilePathAsync(path).Forget();
                }
            }).AddTo(this);

            // 从持久化恢复选择状态
            if (!string.IsNullOrEmpty(moduleDataInternal.layerGUID))
            {
                // An unknown GUID pushes -1. Only the index is set here; targetLayerAPI is
                // assigned from the same GUID in InitCustomUI.
                int index = GetIndexByGUID(moduleDataInternal.layerGUID);
                selectedLayerIndex.SetValueAndForceNotify(index);
            }
        }

        // ------------------------------------------------------------------
        //  异步处理文件路径
        // ------------------------------------------------------------------
        private async UniTaskVoid ProcessFilePathAsync(string filePath)
        {
            // Cancels the previous run so that a slow video probe for an older path cannot render
            // after a newer one.
            analysisCts?.Cancel();
            analysisCts = new CancellationTokenSource();
            // The token is kept in a local variable, so the check after the await uses this run's
            // token even after a newer call has replaced analysisCts.
            var token = analysisCts.Token;

            try
            {
                // The path and status are published before the existence check, so a missing file
                // still appears in both UIs.
                lastFilePath.Value = filePath;
                statusText.Value = "Analyzing...";

                // 检查文件是否存在
                if (!File.Exists(filePath))
                {
                    statusText.Value = "File not found";
                    Debug.LogWarning($"[PathToLayerMedia] File not found: {filePath}");
                    return;
                }

                // 判断文件类型
                string ext = Path.GetExtension(filePath).ToLower();
                PolymorphicContentData content = null;

                // The three lists do not overlap, so at most one branch matches. Only the video
                // branch awaits.
                if (VideoExtensions.Contains(ext))
                {
                    content = await CreateVideoContentAsync(filePath, token);
                }
                else if (ImageExtensions.Contains(ext))
                {
                    content = CreateImageContent(filePath);
                }
                else if (ShaderExtensions.Contains(ext))
                {
                    content = CreateShaderContent(filePath);
                }
                else
                {
                    statusText.Value = "Unsupported: " + ext;
                    Debug.LogWarning($"[PathToLayerMedia] Unsupported extension: {ext}");
                    return;
                }

                // A newer path may have cancelled this run during the probe; its stale content is
                // dropped here without touching the status.
                if (token.IsCancellationRequested)
                    return;

                if (content != null)
                {
                    // "Loaded" is set once SendToLayerAsync returns, including the case where the
                    // port is None and nothing was sent.
                    await SendToLayerAsync(content);
                    statusText.Value = "Loaded";
                }
            }
            catch (OperationCanceledException)
            {
                // 取消是正常的
            }
            catch (Exception e)
            {
                // Any other failure, including the invalid-video exception from
                // CreateVideoContentAsync, sets "Error" and logs only the message.
                statusText.Value = "Error";
                Debug.LogError($"[PathToLayerMedia] Error: {e.Message}");
            }
        }

        // ------------------------------------------------------------------
        //  创建视频内容
        // ------------------------------------------------------------------
        private async UniTask<PolymorphicContentData> CreateVideoContentAsync(string filePath, CancellationToken token)
        {
            // Probes the file through FFmpegHelper with this run's token. The result supplies
            // size, codec, duration and fps.
            FFmpegHelper.VideoInfo info = await FFmpegHelper.GetVideoInfo(filePath, token, 30);
            // Zero width or height counts as an unreadable video; the exception reaches the
            // caller's general catch.
            if (info.Width == 0 || info.Height == 0)
            {
                throw new Exception($"Invalid video: {info.Width}x{info.Height}");
            }

            // The codec decides the content class. Anything other than Video or Hap becomes
            // VLCContent, which also carries the probed codec, size, duration and fps.
            ContentType contentType = ContentClassifier.ContentTypeFromCodec(info.CodecName, filePath);

            // The name is "temp_", the file name without extension and the current tick count, for
            // example clip.mp4 becomes temp_clip_<ticks>. Loading the same file twice therefore
            // gives two different names.
            string uname = $"temp_{Path.GetFileNameWithoutExtension(filePath)}_{DateTime.Now.Ticks}";

            // All three branches share group "Everything", an empty thumbnail, frame 0, no
            // crossfade and beat 4.
            var content = contentType switch
            {
                ContentType.Video => new VideoContent()
                {
                    uniqueName = uname,
                    contentType = ContentType.Video,
                    groupName = "Everything",
                    filePath = filePath,
                    thumbnailPath = "",
                    thumFrame = 0,
                    isCrossfade = false,
                    beat = 4,
                } as PolymorphicContentData,
                ContentType.Hap => new HapContent()
                {
                    uniqueName = uname,
                    contentType = ContentType.Hap,
                    groupName = "Everything",
                    filePath = filePath,
                    thumbnailPath = "",
                    thumFrame = 0,
                    isCrossfade = false,
                    beat = 4,
                } as PolymorphicContentData,
                _ => new VLCContent()
                {
                    uniqueName = uname,
                    contentType = ContentType.VLC,
                    groupName = "Everything",
                    filePath = filePath,
                    thumbnailPath = "",
                    thumFrame = 0,
                    codecName = info.CodecName,
                    width = info.Width,
                    height = info.Height,
                    durationMs = info.DurationMs,
                    fps = info.Fps,
                    isCrossfade = false,
                    beat = 4,
                } as PolymorphicContentData,
            };

            return content;
        }

        // ------------------------------------------------------------------
        //  创建图片内容
        // ------------------------------------------------------------------
        private ImageContent CreateImageContent(string filePath)
        {
            // The same naming rule as video; the image file itself serves as its thumbnail.
            string uname = $"temp_{Path.GetFileNameWithoutExtension(filePath)}_{DateTime.Now.Ticks}";
            return new ImageContent()
            {
                uniqueName = uname,
                contentType = ContentType.Image,
                groupName = "Everything",
                filePath = filePath,
                thumbnailPath = filePath
            };
        }

        // ------------------------------------------------------------------
        //  创建着色器内容
        // ------------------------------------------------------------------
        private ShaderContent CreateShaderContent(string filePath)
        {
            // Same naming rule; shaders get no thumbnail path.
            string uname = $"temp_{Path.GetFileNameWithoutExtension(filePath)}_{DateTime.Now.Ticks}";
            return new ShaderContent()
            {
                uniqueName = uname,
                contentType = ContentType.Shader,
                groupName = "Everything",
                filePath = filePath,
                thumbnailPath = ""
            };
        }

        // ------------------------------------------------------------------
        //  发送到 Layer
        // ------------------------------------------------------------------
        private async UniTask SendToLayerAsync(PolymorphicContentData content)
        {
            // Layer rendering works on Unity objects, so the rest of the method runs on the main
            // thread, whichever thread the probe continued on.
            await UniTask.SwitchToMainThread();

            // Priority order: the explicit target first, then the port-None skip, then the Auto
            // fallback.
            if (targetLayerAPI != null)
            {
                targetLayerAPI.TryRenderContent(content);
                Debug.Log($"[PathToLayerMedia] Sent to layer: {targetLayerAPI.GetLayerName().Value}");
            }
            else if (portNoneSelected)
            {
                Debug.Log("[PathToLayerMedia] Layer port is None; skip sending");
            }
            else
            {
                // Auto fallback: the list is refreshed, and the first layer marked for preview
                // receives the content. Its preview flag is then cleared, so that mark is used up
                // by one send.
                UpdateLayerAPIs();
                foreach (var layer in layerApis)
                {
                    if (layer is Layer.Layer realLayer && realLayer.isPreviewSelect.Value)
                    {
                        realLayer.RenderContent(content);
                        realLayer.isPreviewSelect.Value = false;
                        Debug.Log($"[PathToLayerMedia] Sent to preview layer: {realLayer.CurrentLayerName}");
                        return;
                    }
                }

                // With no preview-marked layer, the first layer in the list is used.
                if (layerApis.Count > 0)
                {
                    layerApis[0].TryRenderContent(content);
                    Debug.Log($"[PathToLayerMedia] Sent to first layer: {layerApis[0].GetLayerName().Value}");
                }
                else
                {
                    Debug.LogWarning("[PathToLayerMedia] No layers available");
                }
            }
        }

        // ------------------------------------------------------------------
        //  控制端点注册
        // ------------------------------------------------------------------
        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            // Base endpoints are yielded first, then the layer selector is added.
            foreach (var endpoint in base.GetControlEndpoints())
            {
                yield return endpoint;
            }

            // The endpoint shares the same getter, selection callback and index as the port, so
            // external control selects through SelectLayerByGuid as well.
            yield return LayerSelectionEndpoint.Create(
                layerInput, 
                () => targetLayerAPI, 
                SelectLayerByGuid, 
                selectedLayerIndex, 
                () => { 
                    UpdateLayerAPIs(); 
                    return layerApis; 
                });
        }

        // ------------------------------------------------------------------
        //  UI 操作
        // ------------------------------------------------------------------
        private void UpdateLayerAPIs()
        {
            // Takes the provider's current list and rebuilds the dropdown each time, so callers
            // can refresh both with one call.
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        private void UpdateDropdownOptions()
        {
            // Before InitCustomUI there is no dropdown to update.
            if (layerDropdown == null)
                return;

            // "Auto" sits at choice 0 and layer i at choice i+1. For example, layers A and B give
            // [Auto, A, B], and a target B at index 1 shows names[2].
            List<string> names = new List<string> { "Auto" };
            foreach (var layer in layerApis)
            {
                names.Add(layer.GetLayerName().Value);
            }

            layerDropdown.choices = names;

            // If the target is no longer in the list, the dropdown keeps its current value.
            if (targetLayerAPI != null)
            {
                int currentIndex = GetIndexByGUID(targetLayerAPI.GetGUID());
                if (currentIndex >= 0 && currentIndex < layerApis.Count)
                {
                    layerDropdown.SetValueWithoutNotify(names[currentIndex + 1]);
                }
            }
            else
            {
                layerDropdown.SetValueWithoutNotify("Auto");
            }
        }

        /// <summary>
        /// Linear search that returns the first matching index, or -1 when no layer has the GUID.
        /// </summary>
        private int GetIndexByGUID(string guid)
        {
            for (int i = 0; i < layerApis.Count; i++)
            {
                if (layerApis[i].GetGUID() == guid)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The list is refreshed first so the index refers to the current layers.
        /// </summary>
        private void SelectLayerByGuid(string guid)
        {
            UpdateLayerAPIs();

            int index = GetIndexByGUID(guid);

            // None is flagged only while the port is connected; an unknown GUID without a
            // connection simply means Auto.
            portNoneSelected = index < 0 && layerInput.Connected.Value;
            if (index >= 0)
            {
                targetLayerAPI = layerApis[index];
                // ForceNotify makes subscribers, such as the panel dropdown, re-sync even when the
                // index is unchanged.
                selectedLayerIndex.SetValueAndForceNotify(index);
            }
            else
            {
                targetLayerAPI = null;
                selectedLayerIndex.SetValueAndForceNotify(-1);
            }

            UpdateDropdownOptions();
        }

        /// <summary>
        /// The value is a dropdown choice index: 0 is Auto, -1 means the text was not found, and k
        /// maps to layer k-1. For example, 2 selects layerApis[1]. An index out of range leaves the
        /// selection as it was. Plain assignment notifies only if the index actually changes.
        /// </summary>
        private void OnDropdownChange(int value)
        {
            if (value <= 0)
            {
                targetLayerAPI = null;
                selectedLayerIndex.Value = -1;
            }
            else
            {
                int index = value - 1;
                if (index >= 0 && index < layerApis.Count)
                {
                    targetLayerAPI = layerApis[index];
                    selectedLayerIndex.Value = index;
                }
            }
        }

        /// <summary>
        /// 初始化自定义 UI — 创建 Layer 下拉框和状态显示
        /// </summary>
        public override void InitCustomUI()
        {
            // Refreshes the list so the initial choices match the current layers.
            UpdateLayerAPIs();

            VisualElement container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // --- Layer 下拉框 ---
            List<string> choices = new List<string> { "Auto" };
            choices.AddRange(layerApis.Select(l => l.GetLayerName().Value));

            // The dropdown starts on choice 0, "Auto".
            layerDropdown = new DropdownField("Layer", choices, 0);

            // 恢复保存的选择
            if (!string.IsNullOrEmpty(moduleDataInternal.layerGUID))
            {
                // Reapplies the saved GUID silently and sets the target. If that layer is gone,
                // the dropdown stays on Auto.
                int savedIndex = GetIndexByGUID(moduleDataInternal.layerGUID);
                if (savedIndex >= 0 && savedIndex < layerApis.Count)
                {
                    layerDropdown.SetValueWithoutNotify(choices[savedIndex + 1]);
                    targetLayerAPI = layerApis[savedIndex];
                }
            }

            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // Maps the shown name back to its index. IndexOf returns the first match, so two
                // layers with the same name resolve to the earlier one.
                int index = layerDropdown.choices.IndexOf(evt.newValue);
                OnDropdownChange(index);
            });

            // 鼠标进入时刷新 Layer 列表
            layerDropdown.RegisterCallback<PointerEnterEvent>(_ => UpdateLayerAPIs());

            container.Add(layerDropdown);

            // 注册控制端点
            ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            // --- 状态显示 ---
            Label statusLabel = new Label();
            statusLabel.style.fontSize = 9f;
            statusLabel.style.color = new Color(0.7f, 0.7f, 0.7f);
            statusLabel.style.marginTop = 4;
            // The label follows statusText, and the subscription is disposed together with the
            // module.
            statusText.Subscribe(text => statusLabel.text = text).AddTo(this);
            container.Add(statusLabel);

            // --- 当前文件显示 ---
            Label fileLabel = new Label();
            fileLabel.style.fontSize = 9f;
            fileLabel.style.overflow = Overflow.Hidden;
            fileLabel.style.textOverflow = TextOverflow.Ellipsis;
            fileLabel.style.maxWidth = 150;
            // The node shows only the file name, or "No file" when the path is empty.
            lastFilePath.Subscribe(path =>
            {
                if (!string.IsNullOrEmpty(path))
                    fileLabel.text = Path.GetFileName(path);
                else
                    fileLabel.text = "No file";
            }).AddTo(this);
            container.Add(fileLabel);

            // 填入节点本体
            GeneratedNode.AddContent(container);
        }

        // ------------------------------------------------------------------
        //  CreateControlUI — App 面板完整 UI
        // ------------------------------------------------------------------
        public override VisualElement CreateControlUI()
        {
            VisualElement root = new VisualElement
            {
                style = { flexDirection = FlexDirection.Column }
            };

            // --- Target Layer 下拉框 ---
            VisualElement layerItem = new VisualElement();
            layerItem.style.flexDirection = FlexDirection.Row;
            layerItem.style.marginBottom = 8;

            Label layerLabel = new Label("Target Layer:");
            layerLabel.style.width = 80;
            layerItem.Add(layerLabel);

            List<string> layerChoices = new List<string> { "Auto" };
            // Built from layerApis as it stands; this method does not refresh the list.
            layerChoices.AddRange(layerApis.Select(l => l.GetLayerName().Value));

            DropdownField controlLayerDropdown = new DropdownField(layerChoices, 0);
            controlLayerDropdown.style.flexGrow = 1;

            // 同步初始选择
            if (targetLayerAPI != null)
            {
                // Preselects the current target, offset by one for the Auto entry.
                int idx = GetIndexByGUID(targetLayerAPI.GetGUID());
                if (idx >= 0)
                    controlLayerDropdown.SetValueWithoutNotify(layerChoices[idx + 1]);
            }

            // A change in the panel goes through the same OnDropdownChange and is mirrored onto
            // the node dropdown without raising its callback.
            controlLayerDropdown.RegisterValueChangedCallback(evt =>
            {
                int index = controlLayerDropdown.choices.IndexOf(evt.newValue);
                OnDropdownChange(index);
                layerDropdown?.SetValueWithoutNotify(evt.newValue);
            });

            // Layer 端口连接时锁定下拉框 + 订阅 selectedLayerIndex 同步
            var viewDisposables = new CompositeDisposable();
            // Subscriptions are made on attach and cleared on detach, so a panel shown again
            // subscribes again.
            controlLayerDropdown.RegisterCallback<AttachToPanelEvent>(a =>
            {
                layerInput.Connected.Subscribe(connected =>
                {
                    // The dropdown is disabled while the port is connected, because the port
                    // decides the target then.
                    controlLayerDropdown.SetEnabled(!connected);
                }).AddTo(viewDisposables);

                // ReactiveProperty emits its current value on subscribe, so this runs once at
                // attach and again after every notification, rebuilding the choices from
                // layerApis.
                selectedLayerIndex.Subscribe(_ =>
                {
                    List<string> names = new List<string> { "Auto" };
                    names.AddRange(layerApis.Select(l => l.GetLayerName().Value));
                    controlLayerDropdown.choices = names;
                    int idx = targetLayerAPI != null ? GetIndexByGUID(targetLayerAPI.GetGUID()) : -1;
                    // If the target is missing or out of range, the dropdown falls back to choice
                    // 0, "Auto".
                    controlLayerDropdown.SetValueWithoutNotify(names[idx >= 0 && idx + 1 < names.Count ? (idx + 1) : 0]);
                }).AddTo(viewDisposables);
            });
            // Clear disposes the current subscriptions but keeps the composite usable for the next
            // attach.
            controlLayerDropdown.RegisterCallback<DetachFromPanelEvent>(_ => viewDisposables.Clear());

            layerItem.Add(controlLayerDropdown);
            root.Add(layerItem);

            // --- Status 显示（实时订阅） ---
            VisualElement statusItem = new VisualElement();
            statusItem.style.flexDirection = FlexDirection.Row;
            statusItem.style.marginBottom = 4;

            Label statusLabel = new Label("Status:");
            statusLabel.style.width = 80;
            statusItem.Add(statusLabel);

            Label statusValueLabel = new Label();
            // This label lives as long as the module, not the panel.
            statusText.Subscribe(text => statusValueLabel.text = text).AddTo(this);
            statusItem.Add(statusValueLabel);

            root.Add(statusItem);

            // --- Last File 显示（实时订阅） ---
            VisualElement fileItem = new VisualElement();
            fileItem.style.flexDirection = FlexDirection.Row;

            Label fileLabel = new Label("Last File:");
            fileLabel.style.width = 80;
            fileItem.Add(fileLabel);

            Label fileValueLabel = new Label();
            fileValueLabel.style.flexGrow = 1;
            fileValueLabel.style.overflow = Overflow.Hidden;
            fileValueLabel.style.textOverflow = TextOverflow.Ellipsis;
            // The panel shows the full path, while the node label shows only the file name.
            lastFilePath.Subscribe(path =>
                fileValueLabel.text = string.IsNullOrEmpty(path) ? "None" : path
            ).AddTo(this);
            fileItem.Add(fileValueLabel);

            root.Add(fileItem);
            return root;
        }

        // ------------------------------------------------------------------
        //  保存模块状态
        // ------------------------------------------------------------------
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Assumes md is this module's data type; the cast throws otherwise.
            moduleDataInternal = (PathToLayerMediaModuleData)md;
            // A null target is saved as an empty GUID, which restores as Auto.
            moduleDataInternal.layerGUID = targetLayerAPI?.GetGUID() ?? "";
            moduleDataInternal.lastFilePath = lastFilePath.Value;

            md = moduleDataInternal;
            return md;
        }

        // ------------------------------------------------------------------
        //  清理资源
        // ------------------------------------------------------------------
        protected override void OnModuleDestroy()
        {
            // Stops any probe still running when the node is removed.
            analysisCts?.Cancel();
            analysisCts?.Dispose();
        }

        // ------------------------------------------------------------------
        //  模块数据
        // ------------------------------------------------------------------
        [Serializable]
        public class PathToLayerMediaModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// An empty GUID stands for the Auto target.
            /// </summary>
            public string layerGUID = "";
            [PackageDependency(PackageDependencyKind.File)]
            public string lastFilePath = "";
        }
    }
}
