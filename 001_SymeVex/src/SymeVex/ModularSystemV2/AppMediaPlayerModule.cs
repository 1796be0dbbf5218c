/*
 * Wraps a ContentPlayer, instantiated as a child from a Resources prefab, that renders media into
 * a RenderTexture owned by this module and published on its output port. Content arrives in one of
 * two ways. A path, from the input port, the text field or saved data, is resolved, classified and
 * rendered. LoadContent instead takes content that is already classified. Live sources (Spout,
 * NDI, Node) have no path, so they are saved as a kind plus a source id and rebuilt on load, with
 * Node sources polled for until the matching MediaOutModule appears. A load counter lets stale
 * async loads drop their results. A suppression flag stops the module's own writes to the path
 * port from starting a second load.
 */
using Cysharp.Threading.Tasks;
using System;
using System.IO;
using System.Linq;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.Content;


namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// App UI wrapper around the headless ContentPlayer. Input/texture output only.
    /// </summary>
    [NodeCategory("Source", "App Media Player", "App-owned media player", 3, "AppMediaPlayer")]
    public class AppMediaPlayerModule : Module
    {
        [InputPort("Path", "Media Path")]
        public StringInput pathInput = new(false);

        [OutputPort("Out", "Render Texture")]
        public RenderTextureOutput renderTextureOutput = new();

        /// <summary>
        /// Mirrored into the input port and the text field by the subscription in SetupEvent. An
        /// empty value means either no media or a live source.
        /// </summary>
        public ReactiveProperty<string> mediaPath = new("");

        [SerializeField] private AppMediaPlayerModuleData appMediaPlayerModuleData;
        private const string HeadlessPrefabResourceName = "HeadlessContentPlayer";
        protected RenderTexture outputBuffer;

        private ContentPlayer contentPlayer;
        private TextField pathField;
        private readonly ReactiveProperty<int> resolutionX = new();
        private readonly ReactiveProperty<int> resolutionY = new();
        /// <summary>
        /// True only while SetMediaPath writes to pathInput, so the port's change callback ignores
        /// that echo.
        /// </summary>
        private bool suppressPathLoad;
        private PolymorphicContentData currentContent;
        /// <summary>
        /// The node id that ResolveAndRenderNodeAsync is still waiting for. Setting it to null or
        /// another id ends that polling loop.
        /// </summary>
        private string pendingLiveNodeId;
        /// <summary>
        /// Raised by every SetMediaPath and LoadPath call. LoadPath compares its own captured value
        /// after classification to find out whether it has been superseded.
        /// </summary>
        private int loadVersion;

        public ContentPlayer ContentPlayer => contentPlayer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            appMediaPlayerModuleData = new AppMediaPlayerModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                mediaPath = ""
            };

            mediaPath.Value = "";
            return appMediaPlayerModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out AppMediaPlayerModuleData loaded))
            {
                return false;
            }

            appMediaPlayerModuleData = loaded;
            moduleData = appMediaPlayerModuleData;

            string persistedPath = appMediaPlayerModuleData.mediaPath ?? "";
            // A saved file path takes priority. The live kind is only used when the path is empty.
            bool isLiveSource = string.IsNullOrEmpty(persistedPath) &&
                                !string.IsNullOrEmpty(appMediaPlayerModuleData.liveContentType);

            // A live source passes shouldLoad false, because loading an empty path would stop
            // playback and clear the output. SetMediaPath also resets pendingLiveNodeId and the
            // load counter, so it has to run before RestoreLiveSource.
            SetMediaPath(persistedPath, shouldLoad: !isLiveSource);

            if (isLiveSource)
            {
                RestoreLiveSource(appMediaPlayerModuleData.liveContentType,
                                  appMediaPlayerModuleData.liveSourceId);
            }

            return true;
        }

        protected override void SetupEvent()
        {
            int defaultWidth = GlobalSettings.Instance.Global_x_width;
            int defaultHeight = GlobalSettings.Instance.Global_y_height;
            resolutionX.Value = defaultWidth;
            resolutionY.Value = defaultHeight;

            outputBuffer = new RenderTexture(defaultWidth, defaultHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = "AppMediaPlayerOutput"
            };
            outputBuffer.Create();
            // The output starts black, so downstream modules see a defined image before any
            // content renders.
            Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            renderTextureOutput.OnNext(GetOutputTexture());

            // Throws if the prefab or its ContentPlayer component is missing.
            EnsureContentPlayer();

            pathInput.OnStringChanged
                .Subscribe(path =>
                {
                    // Ignores changes that SetMediaPath itself writes to the port. Any other
                    // change reloads the path.
                    if (suppressPathLoad) return;
                    SetMediaPath(path ?? "", shouldLoad: true);
                })
                .AddTo(this);

            mediaPath
                .Subscribe(path =>
                {
                    pathInput.Value = path ?? "";
                    // SetValueWithoutNotify keeps the field's own change callback from calling
                    // SetMediaPath again.
                    pathField?.SetValueWithoutNotify(path ?? "");
                })
                .AddTo(this);
        }

        private void EnsureContentPlayer()
        {
            if (contentPlayer != null) return;

            GameObject prefab = Resources.Load<GameObject>(HeadlessPrefabResourceName);
            if (prefab == null)
            {
                throw new InvalidOperationException(
                    $"Headless ContentPlayer prefab '{HeadlessPrefabResourceName}' not found under a Resources folder");
            }

            // Parented under this module's transform. OnDestroy destroys it explicitly.
            GameObject instance = Instantiate(prefab, transform);
            instance.name = HeadlessPrefabResourceName;

            contentPlayer = instance.GetComponent<ContentPlayer>();
            if (contentPlayer == null)
            {
                throw new InvalidOperationException(
                    $"{HeadlessPrefabResourceName} prefab has no ContentPlayer component on its root");
            }
        }

        public override void InitCustomUI()
        {
            var uiStack = new VisualElement();
            uiStack.style.flexDirection = FlexDirection.Column;
            uiStack.AddToClassList("non-draggable-node-ui");

            pathField = new TextField("Path");
            pathField.value = mediaPath.Value;
            // Every value change the field reports starts a new load. Earlier in-flight loads drop
            // out through loadVersion.
            pathField.RegisterValueChangedCallback(evt => SetMediaPath(evt.newValue ?? "", shouldLoad: true));
            uiStack.Add(pathField);

            // Reloads from mediaPath. For live content the path is empty, so this stops playback
            // and leaves the output black.
            var reloadButton = new Button(() => LoadCurrentPathAsync().Forget())
            {
                text = "Reload"
            };
            uiStack.Add(reloadButton);

            GeneratedNode.AddContent(uiStack);
        }

        public override void RefreshFromData()
        {
            pathField?.SetValueWithoutNotify(mediaPath.Value ?? "");
        }

        /// <summary>
        /// Public source-module entry point: takes an already-resolved content and renders it
        /// headless into this module's own output buffer.
        ///
        /// File-backed contents persist their path into mediaPath. Live/in-memory contents
        /// are not persisted to mediaPath: mediaPath is cleared and the content is rendered directly.
        /// </summary>
        public async UniTask LoadContent(PolymorphicContentData content)
        {
            if (content == null)
            {
                throw new InvalidOperationException("content is required");
            }

            // Empty for content types that are not file-backed (see GetContentPath).
            string filePath = GetContentPath(content);

            if (string.IsNullOrEmpty(filePath))
            {
                // Live/in-memory content (Node/Spout/NDI): not persisted to mediaPath.
                SetMediaPath("", shouldLoad: false);
                // The SetMediaPath call with shouldLoad false still raises loadVersion, so any
                // LoadPath in flight drops its result instead of overwriting this content.
                await RenderClassifiedContent(content);
                return;
            }

            // File-backed content: persist into mediaPath so the existing path round-trip
            // (OnStringChanged -> SetMediaPath(shouldLoad:true) -> LoadCurrentPathAsync) keeps working.
            SetMediaPath(filePath, shouldLoad: false);
            await RenderClassifiedContent(content);
        }

        public void SetMediaPath(string path, bool shouldLoad)
        {
            // Cancels any pending node resolution. The counter bump also makes any LoadPath in
            // flight discard its result.
            pendingLiveNodeId = null;
            loadVersion++;
            suppressPathLoad = true;
            mediaPath.Value = path ?? "";
            pathInput.Value = mediaPath.Value;
            suppressPathLoad = false;

            if (shouldLoad)
            {
                // Not awaited, so exceptions from LoadPath never reach the caller of SetMediaPath.
                LoadCurrentPathAsync().Forget();
            }
        }

        private async UniTaskVoid LoadCurrentPathAsync()
        {
            await LoadPath(mediaPath.Value);
        }

        private async UniTask LoadPath(string path)
        {
            // SetMediaPath has already raised the counter. This second raise gives this load its
            // own number to compare against after the await.
            int version = ++loadVersion;
            EnsureContentPlayer();
            // The old content is stopped and the output cleared before the path is checked, so an
            // empty path leaves black output and no current content.
            StopPlayback(clearOutput: true);

            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // The path is resolved through ContentPathManager before the existence check, so a
            // stored path need not be a direct file path.
            path = ContentPathManager.ResolveLibraryFile(path);

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Media file not found", path);
            }

            PolymorphicContentData content = await ContentClassifier.ClassifyAsync(path);

            // Unity's overloaded == is true once the module is destroyed while awaiting, so the
            // rest of the load is skipped. A newer load or path change also skips it.
            if (this == null || version != loadVersion)
            {
                return;
            }

            if (content == null)
            {
                throw new InvalidOperationException($"Unsupported media path: {path}");
            }

            await RenderClassifiedContent(content);
        }

        private async UniTask RenderClassifiedContent(PolymorphicContentData content)
        {
            // Set before the await, so a save made while rendering is still in progress already
            // records this content.
            currentContent = content;
            EnsureContentPlayer();

            await contentPlayer.RenderContent(
                content,
                outputBuffer,
                resolutionX,
                resolutionY);

            // The module or the player may have been destroyed while RenderContent was running. In
            // that case the output is not emitted.
            if (this == null || contentPlayer == null)
            {
                return;
            }

            // Rendered media is always muted here.
            contentPlayer.SetMuted(true);
            renderTextureOutput.OnNext(GetOutputTexture());
            OnContentRendered();
        }

        protected void GetLiveSourceForSave(out string liveContentType, out string liveSourceId)
        {
            liveContentType = "";
            liveSourceId = "";

            // Live data is only saved when no file path is set. Content types not listed below
            // leave both values empty.
            if (!string.IsNullOrEmpty(mediaPath.Value))
            {
                return;
            }

            switch (currentContent)
            {
                // External video counts as Spout only when its contentType says so. Other external
                // video is not saved as live.
                case ExternalVideoContent ext when ext.contentType == ContentType.Spout:
                    liveContentType = "Spout";
                    liveSourceId = ext.sourceName;
                    break;
                case NDIContent ndi:
                    liveContentType = "NDI";
                    liveSourceId = ndi.ndiName;
                    break;
                case NodeContent node:
                    liveContentType = "Node";
                    liveSourceId = node.nodeId;
                    break;
            }
        }

        protected void RestoreLiveSource(string liveContentType, string liveSourceId)
        {
            if (string.IsNullOrEmpty(liveContentType) || string.IsNullOrEmpty(liveSourceId))
            {
                return;
            }

            switch (liveContentType)
            {
                case "Spout":
                    // Spout and NDI content is rebuilt from the saved id and rendered at once,
                    // without being awaited.
                    RenderClassifiedContent(new ExternalVideoContent
                    {
                        uniqueName = "Spout:" + liveSourceId,
                        contentType = ContentType.Spout,
                        sourceName = liveSourceId
                    }).Forget();
                    break;
                case "NDI":
                    RenderClassifiedContent(new NDIContent
                    {
                        uniqueName = "NDI:" + liveSourceId,
                        ndiName = liveSourceId
                    }).Forget();
                    break;
                case "Node":
                    // Set before the polling loop starts, because the loop checks it on every
                    // iteration.
                    pendingLiveNodeId = liveSourceId;
                    ResolveAndRenderNodeAsync(liveSourceId).Forget();
                    break;
            }
        }

        private async UniTaskVoid ResolveAndRenderNodeAsync(string nodeId)
        {
            // Polls for at most 180 frames, one frame apart, because the MediaOutModule with this
            // id may not exist yet when data is loaded.
            for (int i = 0; i < 180; i++)
            {
                // A path change or a newer restore has replaced the id, so this loop stops.
                if (pendingLiveNodeId != nodeId) return;

                // Scans the scene for MediaOutModule instances on every poll, matching by
                // MediaGuid.
                var resolved = GameObject.FindObjectsOfType<MediaOutModule>()
                    .FirstOrDefault(x => x != null && x.MediaGuid == nodeId);

                if (resolved != null)
                {
                    pendingLiveNodeId = null;
                    await RenderClassifiedContent(new NodeContent
                    {
                        uniqueName = "Node:" + resolved.MediaGuid,
                        nodeId = resolved.MediaGuid,
                        displayName = resolved.MediaName,
                        renderTexture = resolved.OutputTexture,
                        previewTexture = resolved.PreviewTexture
                    });
                    return;
                }

                await UniTask.DelayFrame(1);
            }

            // The loop gives up silently. The id is only cleared if nothing else has replaced it.
            if (pendingLiveNodeId == nodeId) pendingLiveNodeId = null;
        }

        /// <summary>
        /// A hook for subclasses. It runs after each successful render, once the output has been
        /// emitted.
        /// </summary>
        protected virtual void OnContentRendered()
        {
        }

        protected void ApplyOutputResolution(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Returns early when the size is unchanged, which avoids rebuilding the buffer and
            // reloading the content.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height)
            {
                return;
            }

            resolutionX.Value = width;
            resolutionY.Value = height;

            if (outputBuffer != null)
            {
                // Players that draw into the old buffer are stopped before it is released.
                contentPlayer?.StopAllContentPlayer(outputBuffer);
                outputBuffer.Release();
                Destroy(outputBuffer);
            }

            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "AppMediaPlayerOutput"
            };
            outputBuffer.Create();
            Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            renderTextureOutput.OnNext(GetOutputTexture());

            // File content is reloaded into the new buffer through the normal path route. Live
            // content is re-rendered from currentContent instead.
            if (!string.IsNullOrEmpty(mediaPath.Value))
            {
                SetMediaPath(mediaPath.Value, shouldLoad: true);
            }
            else if (currentContent != null)
            {
                RenderClassifiedContent(currentContent).Forget();
            }
        }

        /// <summary>
        /// Virtual so subclasses can publish a different texture. Every emit on the output port
        /// goes through this method.
        /// </summary>
        protected virtual RenderTexture GetOutputTexture()
        {
            return outputBuffer;
        }

        protected void EmitOutput()
        {
            renderTextureOutput.OnNext(GetOutputTexture());
        }

        /// <summary>
        /// With clearOutput false, the last frame and currentContent are kept. With true, both are
        /// reset to black and null.
        /// </summary>
        protected void StopPlayback(bool clearOutput)
        {
            if (contentPlayer != null && outputBuffer != null)
            {
                contentPlayer.StopAllContentPlayer(outputBuffer);
            }

            if (clearOutput && outputBuffer != null)
            {
                Graphics.Blit(Texture2D.blackTexture, outputBuffer);
                renderTextureOutput.OnNext(GetOutputTexture());
            }

            if (clearOutput)
            {
                currentContent = null;
            }
        }

        protected override PolymorphicModuleData GetDerivedModuleData(
            PolymorphicModuleData md)
        {
            appMediaPlayerModuleData = (AppMediaPlayerModuleData)md;
            // Copies the live state into the data object when it is requested for saving.
            appMediaPlayerModuleData.mediaPath = mediaPath.Value ?? "";
            GetLiveSourceForSave(out appMediaPlayerModuleData.liveContentType, out appMediaPlayerModuleData.liveSourceId);
            return appMediaPlayerModuleData;
        }

        /// <summary>
        /// Only these five types carry a file path. Every other type returns "", which LoadContent
        /// treats as live content.
        /// </summary>
        private static string GetContentPath(PolymorphicContentData content)
        {
            switch (content)
            {
                case ImageContent image: return image.filePath;
                case VideoContent video: return video.filePath;
                case HapContent hap: return hap.filePath;
                case VLCContent vlc: return vlc.filePath;
                case ShaderContent shader: return shader.filePath;
                default: return "";
            }
        }

        private void OnDestroy()
        {
            // Players are stopped while the buffer they draw into still exists, before the player
            // object and the buffer are destroyed.
            if (contentPlayer != null && outputBuffer != null)
            {
                contentPlayer.StopAllContentPlayer(outputBuffer);
            }

            if (contentPlayer != null)
            {
                Destroy(contentPlayer.gameObject);
                contentPlayer = null;
            }

            if (outputBuffer != null)
            {
                outputBuffer.Release();
                Destroy(outputBuffer);
                outputBuffer = null;
            }

            base.OnDestroy();
        }

        [Serializable]
        public class AppMediaPlayerModuleData : PolymorphicModuleData
        {
            [PackageDependency(PackageDependencyKind.File)]
            public string mediaPath = "";

            // Live, in-memory sources (Spout / NDI / Node) have no path to persist; store
            // just the kind + stable source id so the player can be re-attached on load.
            public string liveContentType = "";
            /// <summary>
            /// Both stay empty when mediaPath is set. On load, TryLoadModuleData ignores them
            /// unless the path is empty.
            /// </summary>
            public string liveSourceId = "";
        }
    }
}
