/*
 * A toggle that opens a floating transform panel below the enclosing Window. The panel content is
 * cloned from the LayerProperties resource, and its FloatFields are exposed as properties for
 * callers to read and bind. On attach, the content is moved under the panel's root visual tree and
 * placed in absolute coordinates under the Window's world bounds. Geometry changes on the Window
 * keep it aligned while it is open. On detach, the callback is removed and the content is taken
 * out of the root, because it is not a child of this element and would otherwise stay behind.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class LayerPropertiesPanel : VisualElement
    {
        public new class UxmlFactory : UxmlFactory<LayerPropertiesPanel, UxmlTraits> { }

        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            UxmlAssetAttributeDescription<Texture2D> m_ImageOff = new UxmlAssetAttributeDescription<Texture2D> { name = "toggle-image-off" };
            UxmlAssetAttributeDescription<Texture2D> m_ImageOn = new UxmlAssetAttributeDescription<Texture2D> { name = "toggle-image-on" };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                var panel = ve as LayerPropertiesPanel;

                var imageOff = m_ImageOff.GetValueFromBag(bag, cc);
                var imageOn = m_ImageOn.GetValueFromBag(bag, cc);

                // Missing attributes leave the toggle's images unset rather than clearing them.
                if (imageOff != null) panel.SetToggleImageOff(imageOff);
                if (imageOn != null) panel.SetToggleImageOn(imageOn);
            }
        }

        private ImageToggle toggle;
        /// <summary>
        /// Not a child of this element. While attached it lives under panel.visualTree, so it has
        /// to be added and removed by hand.
        /// </summary>
        private VisualElement contentContainer;
        /// <summary>
        /// The nearest Window ancestor, found on attach. It is null when there is none, and then
        /// the popup is never positioned.
        /// </summary>
        private Window parentWindow; // 親ウィンドウへの参照

        /// <summary>
        /// These stay null if the resource fails to load or a named field is missing from it.
        /// </summary>
        public FloatField PosX { get; private set; }
        public FloatField PosY { get; private set; }
        public FloatField PosZ { get; private set; }
        public FloatField RotX { get; private set; }
        public FloatField RotY { get; private set; }
        public FloatField RotZ { get; private set; }
        public FloatField ScaleX { get; private set; }
        public FloatField ScaleY { get; private set; }
        public FloatField ScaleZ { get; private set; }

        public FloatField Left { get; private set; }
        public FloatField Right { get; private set; }
        public FloatField Top { get; private set; }
        public FloatField Bottom { get; private set; }

        public FloatField SoftX { get; private set; }
        public FloatField SoftY { get; private set; }

        public LayerPropertiesPanel()
        {
            AddToClassList("layer-properties-panel");

            toggle = new ImageToggle();
            toggle.AddToClassList("properties-toggle");
            // Registered after ImageToggle's own click handler, so toggle.Value has already
            // flipped here and true means the popup should open.
            toggle.RegisterCallback<ClickEvent>(evt => OnToggle(toggle.Value));

            Add(toggle);

            contentContainer = new VisualElement();
            contentContainer.AddToClassList("properties-content");
            // Absolute positioning lets UpdatePosition place it with left/top in root coordinates,
            // outside normal flex layout.
            contentContainer.style.position = Position.Absolute;
            contentContainer.style.display = DisplayStyle.None;
            contentContainer.style.backgroundColor = new Color(0.12f, 0.12f, 0.12f);
            contentContainer.style.borderTopWidth = 1;
            contentContainer.style.borderTopColor = new Color(0.3f, 0.3f, 0.3f);
            contentContainer.style.borderBottomWidth = 1;
            contentContainer.style.borderBottomColor = new Color(0.3f, 0.3f, 0.3f);
            contentContainer.style.borderLeftWidth = 1;
            contentContainer.style.borderLeftColor = new Color(0.3f, 0.3f, 0.3f);
            contentContainer.style.borderRightWidth = 1;
            contentContainer.style.borderRightColor = new Color(0.3f, 0.3f, 0.3f);

            contentContainer.style.paddingTop = 8;
            contentContainer.style.paddingBottom = 8;
            contentContainer.style.paddingLeft = 8;
            contentContainer.style.paddingRight = 8;

            style.width = Length.Percent(100);

            // With the panel spanning its parent's width, the row direction and FlexEnd push the
            // toggle to the right end.
            style.flexDirection = FlexDirection.Row; 
            style.justifyContent = Justify.FlexEnd;

            // Loaded from a Resources folder. When it is missing, the popup stays empty and every
            // field property stays null.
            var layerProperties = Resources.Load<VisualTreeAsset>("LayerProperties");
            if (layerProperties != null)
            {
                layerProperties.CloneTree(contentContainer);

                PosX = contentContainer.Q<FloatField>("PosX");
                PosY = contentContainer.Q<FloatField>("PosY");
                PosZ = contentContainer.Q<FloatField>("PosZ");

                RotX = contentContainer.Q<FloatField>("RotX");
                RotY = contentContainer.Q<FloatField>("RotY");
                RotZ = contentContainer.Q<FloatField>("RotZ");

                ScaleX = contentContainer.Q<FloatField>("ScaleX");
                ScaleY = contentContainer.Q<FloatField>("ScaleY");
                ScaleZ = contentContainer.Q<FloatField>("ScaleZ");

                Left = contentContainer.Q<FloatField>("Left");
                Right = contentContainer.Q<FloatField>("Right");
                Top = contentContainer.Q<FloatField>("Top");
                Bottom = contentContainer.Q<FloatField>("Bottom");

                SoftX = contentContainer.Q<FloatField>("SoftX");
                SoftY = contentContainer.Q<FloatField>("SoftY");
            }

            // パネル追加時に親ウィンドウを取得してイベント登録
            RegisterCallback<AttachToPanelEvent>(evt =>
            {
                // Looked up on each attach, because the element may have been moved under a
                // different Window.
                parentWindow = GetParentWindow();
                // Add also takes the element out of any earlier parent, so a re-attach does not
                // duplicate it.
                panel.visualTree.Add(contentContainer); // パネルのルート直下に追加

                if (parentWindow != null)
                {
                    parentWindow.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
                }
            });

            // パネルから削除時にイベント解除
            RegisterCallback<DetachFromPanelEvent>(evt =>
            {
                if (parentWindow != null)
                {
                    // Without this, the handler would keep firing for the old Window after this
                    // panel has left it.
                    parentWindow.UnregisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
                }

                if (contentContainer.parent != null)
                {
                    contentContainer.RemoveFromHierarchy(); // 階層から削除
                }
            });
        }

        public void SetToggleImageOff(Texture2D texture)
        {
            toggle.SetImageOff(texture);
        }

        public void SetToggleImageOn(Texture2D texture)
        {
            toggle.SetImageOn(texture);
        }

        // 自身の親であるWindowを探して返す
        private Window GetParentWindow()
        {
            // Starts at the direct parent, so this element itself is never returned.
            var current = parent;
            while (current != null)
            {
                if (current is Window) return current as Window;
                current = current.parent;
            }
            return null;
        }

        // 親ウィンドウのサイズや位置が変化したら呼ぶ
        private void OnWindowGeometryChanged(GeometryChangedEvent evt)
        {
            // Windowの横幅に合わせて表示更新
            if (contentContainer.style.display == DisplayStyle.Flex)
            {
                // Repositions only while open. A closed popup is placed again when OnToggle opens
                // it.
                UpdatePosition();
            }
        }

        private void OnToggle(bool isOn)
        {
            if (isOn)
            {
                // Position is set before showing, so the popup does not appear at its old spot.
                UpdatePosition();
                contentContainer.style.display = DisplayStyle.Flex;
            }
            else
            {
                contentContainer.style.display = DisplayStyle.None;
            }
        }

        private void UpdatePosition()
        {
            // Without a Window, the popup keeps its last left, top and width.
            if (parentWindow == null) return;

            Rect windowRect = parentWindow.worldBound;

            // contentContainerはpanel.visualTree直下にあるので絶対座標で指定
            contentContainer.style.left = windowRect.x;
            // Top is the Window's bottom edge. For example, worldBound x 100, y 50, width 300,
            // height 200 gives left 100, top 250 and width 300.
            contentContainer.style.top = windowRect.yMax;
            contentContainer.style.width = windowRect.width;
        }
    }
}
