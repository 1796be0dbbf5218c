/*
 * Builds the UI side of node mini previews: a styled 192x108 container whose background shows a
 * preview RenderTexture, plus a frame gate that paces redraws. CreateContainer ties visibility to
 * the global preview toggle and adds click-to-enlarge. SetTexture binds a texture, and ShouldTick
 * decides per owner whether this frame redraws. Width and Height also give the aspect
 * MiniPreviewRenderer uses for its projection.
 */
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.Render3D
{
    /// <summary>
    /// ノードのミニプレビュー表示の共通UIユーティリティ。表示するRTは
    /// <see cref="MiniPreviewRenderer"/>.Texture 等を参照する。
    /// </summary>
    public static class NodePreviewUI
    {
        public const int Width = 192;

        public const int Height = 108;

        private const int PreviewTickInterval = 6;

        /// <summary>
        /// 192x108コンテナを生成する（非ドラッグ・灰色の枠・角丸・中央寄せ・グローバル切替に追従し
        /// ownerの破棄で購読解除。クリックで2.5倍拡大トグル）。
        /// </summary>
        public static VisualElement CreateContainer(MonoBehaviour owner)
        {
            VisualElement container = new VisualElement();
            container.style.width = Width;
            container.style.height = Height;
            container.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f);
            container.style.borderTopLeftRadius = 4;
            container.style.borderTopRightRadius = 4;
            container.style.borderBottomLeftRadius = 4;
            container.style.borderBottomRightRadius = 4;
            container.style.borderTopWidth = 1;
            container.style.borderBottomWidth = 1;
            container.style.borderLeftWidth = 1;
            container.style.borderRightWidth = 1;
            container.style.borderTopColor = new Color(0.3f, 0.3f, 0.3f);
            container.style.borderBottomColor = new Color(0.3f, 0.3f, 0.3f);
            container.style.borderLeftColor = new Color(0.3f, 0.3f, 0.3f);
            container.style.borderRightColor = new Color(0.3f, 0.3f, 0.3f);
            container.style.marginTop = 4;
            container.style.marginBottom = 4;
            container.style.alignSelf = Align.Center;
            container.AddToClassList("non-draggable-node-ui");
            container.AddToClassList("port-inline-field");

            // The container is hidden while previews are globally off; AddTo disposes the
            // subscription when the owner is destroyed, so it stops updating the element.
            FxShaderModule.GlobalPreviewEnabled
                .Subscribe(enabled => container.style.display = enabled ? DisplayStyle.Flex : DisplayStyle.None)
                .AddTo(owner);

            // Each container's own closure holds its enlarged flag; toggling it switches between
            // 192x108 and 480x270.
            bool enlarged = false;
            container.RegisterCallback<ClickEvent>(evt =>
            {
                enlarged = !enlarged;
                float scale = enlarged ? 2.5f : 1f;
                container.style.width = Width * scale;
                container.style.height = Height * scale;
                Color border = enlarged ? new Color(0.4f, 0.6f, 1f) : new Color(0.3f, 0.3f, 0.3f);
                container.style.borderTopColor = border;
                container.style.borderBottomColor = border;
                container.style.borderLeftColor = border;
                container.style.borderRightColor = border;
                // Stopping propagation keeps the click from reaching ancestor elements such as the
                // node.
                evt.StopPropagation();
            });
            return container;
        }

        /// <summary>コンテナの背景に表示するRenderTextureを差し替える。</summary>
        public static void SetTexture(VisualElement container, RenderTexture rt)
        {
            // A null container or texture leaves the current background unchanged.
            if (container == null || rt == null)
            {
                return;
            }

            container.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
        }

        /// <summary>
        /// タイマー再描画共通ゲート: グローバル切替ON・6フレームに1回（インスタンスIDで分散）・
        /// NodeBehaviourなら編集ビューに表示中であること。
        /// </summary>
        public static bool ShouldTick(UnityEngine.Object owner)
        {
            if (!FxShaderModule.GlobalPreviewEnabled.Value)
            {
                return false;
            }

            // The low three bits of the instance ID shift each owner's phase, so owners do not all
            // redraw on the same frame. At frame 100, an owner with offset 2 gives 102 % 6 = 0 and
            // redraws, while offset 3 waits until frame 105. Offsets 6 and 7 share the phases of 0
            // and 1.
            if (((Time.frameCount + (owner.GetInstanceID() & 7)) % PreviewTickInterval) != 0)
            {
                return false;
            }

            // Owners that are not a NodeBehaviour pass once the earlier checks do; nodes must also
            // be shown in the editor.
            return !(owner is NodeBehaviour node) || node.IsNodeShownInEditor;
        }
    }
}
