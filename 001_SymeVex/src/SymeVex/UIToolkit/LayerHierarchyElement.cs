/*
 * Builds one row of the layer hierarchy tree: an expand toggle, a preview thumbnail, a name label
 * and a delete button, with a nested container below it that holds and indents the child rows.
 * Init copies one flattened layer entry, restores the open and selected state saved for the same
 * id, then draws the row and subscribes to the layer's name. Input is passed to the owning view: a
 * left press on the row calls OnElementSelected, and the delete button pushes the layer into
 * layerDeleteRequestSubject. The name subscription exists only while the element is attached to a
 * panel, and it is replaced on each Init or attach.
 */
using System.Collections.Generic;
using SymeVex.Layer;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class LayerHierarchyElement : VisualElement
    {
        /// <summary>
        /// Key used to match the saved state in Init and to tag the drop target.
        /// </summary>
        private string id;
        private string parentID;
        private string layerName;
        private bool isGroup;
        private bool isOpen;
        private bool isSelected;
        /// <summary>
        /// Indent level; UpdateUI pads the row by depth * 20, so depth 2 gives 40 px.
        /// </summary>
        private int depth;
        
        private LayerAbstract layerData;
        /// <summary>
        /// Logical child list, kept alongside childrenContainer so AddChild can ignore an element
        /// that is already a child.
        /// </summary>
        private List<LayerHierarchyElement> children = new();

        private VisualElement mainContainer;
        private VisualElement previewContainer;
        private VisualElement previewImage;
        private Button expandButton;
        private Label nameLabel;
        private Button deleteButton;
        private VisualElement childrenContainer;
        
        private const float PreviewSize = 40f;
        private const float ElementHeight = 48f;
        private LayerHierarchyViewUIToolkit _hierarchyViewUIToolkit;
        /// <summary>
        /// Held so the detach callback can dispose the subscription and SubscribeName can replace
        /// it without stacking handlers.
        /// </summary>
        private System.IDisposable nameSubscription;

        public string ID => id;
        public string ParentID => parentID;
        public string LayerName => layerName;
        public bool IsGroup => isGroup;
        public bool IsOpen => isOpen;
        public bool IsSelected => isSelected;
        public int Depth => depth;
        public LayerAbstract LayerData => layerData;

        private static class Theme
        {
            public static readonly Color Background = new Color(0.08235294f, 0.08235294f, 0.08235294f);
            public static readonly Color Surface = new Color(0.17254902f, 0.17254902f, 0.17254902f);
            public static readonly Color SurfaceDark = new Color(0.05490196f, 0.05490196f, 0.05490196f);
            public static readonly Color Black = new Color(0, 0, 0);
            public static readonly Color Selected = new Color(0.8f, 0.2f, 0.5f, 1f);
            public static readonly Color Hover = new Color(0.89f, 0.3f, 0.6f, 1f);
            public static readonly Color TextPrimary = new Color(1f, 1f, 1f);
            public static readonly Color TextSecondary = new Color(0.7f, 0.7f, 0.7f);
            public static readonly Color TextMuted = new Color(0.5f, 0.5f, 0.5f);
            public static readonly Color Border = new Color(0.11764706f, 0.11764706f, 0.11764706f);
        }

        public LayerHierarchyElement(LayerHierarchyViewUIToolkit viewUIToolkit)
        {
            _hierarchyViewUIToolkit = viewUIToolkit;

            style.flexDirection = FlexDirection.Column;
            
            InitializeUI();

            // Dropping the subscription on detach stops a removed row from redrawing itself when
            // its layer is renamed.
            RegisterCallback<DetachFromPanelEvent>(evt =>
            {
                nameSubscription?.Dispose();
                nameSubscription = null;
            });
            // SubscribeName returns early while layerData is null, so an element attached before
            // Init stays unsubscribed until Init runs.
            RegisterCallback<AttachToPanelEvent>(evt => SubscribeName());
        }

        /// <summary>
        /// Mirrors isSelected; it is set both from restored state in Init and from SetSelected.
        /// </summary>
        public ReactiveProperty<bool> toggleProperty = new(false);

        private void InitializeUI()
        {
            mainContainer = new VisualElement();
            mainContainer.style.flexDirection = FlexDirection.Row;
            mainContainer.style.height = ElementHeight;
            mainContainer.style.alignItems = Align.Center;
            mainContainer.style.backgroundColor = Theme.Surface;
            mainContainer.style.marginBottom = 1;
            mainContainer.style.borderBottomWidth = 1;
            mainContainer.style.borderBottomColor = Theme.Border;
            
            // Hover tint is skipped on selected rows so the selected colour stays; MouseLeave
            // likewise restores Surface only when not selected.
            mainContainer.RegisterCallback<MouseEnterEvent>(evt =>
            {
                if (!isSelected)
                    mainContainer.style.backgroundColor = Theme.Hover;
            });

            mainContainer.RegisterCallback<MouseLeaveEvent>(evt =>
            {
                if (!isSelected)
                    mainContainer.style.backgroundColor = Theme.Surface;
            });

            mainContainer.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the left button selects, and presses whose target is the expand or delete
                // button are excluded so those clicks do not also select the row.
                if (evt.button == 0 && !(evt.target is Button))
                    _hierarchyViewUIToolkit.OnElementSelected(this);
            });

            expandButton = new Button(() => Toggle());
            expandButton.style.width = 24;
            expandButton.style.height = 24;
            expandButton.style.fontSize = 10;
            expandButton.style.marginLeft = 4;
            expandButton.style.backgroundColor = Color.clear;
            // Chained assignment sets all four border widths to zero.
            expandButton.style.borderTopWidth = expandButton.style.borderBottomWidth = 
                expandButton.style.borderLeftWidth = expandButton.style.borderRightWidth = 0;
            expandButton.style.color = Theme.TextSecondary;
            mainContainer.Add(expandButton);
            
            previewContainer = new VisualElement();
            previewContainer.style.width = PreviewSize;
            previewContainer.style.height = PreviewSize;
            previewContainer.style.marginLeft = 4;
            previewContainer.style.marginRight = 8;
            previewContainer.style.backgroundColor = Theme.Black;
            previewContainer.style.borderTopLeftRadius = previewContainer.style.borderTopRightRadius = 
                previewContainer.style.borderBottomLeftRadius = previewContainer.style.borderBottomRightRadius = 4;
            // Clips the preview image to the rounded corners set above.
            previewContainer.style.overflow = Overflow.Hidden;
            
            previewImage = new VisualElement();
            previewImage.style.width = Length.Percent(100);
            previewImage.style.height = Length.Percent(100);
            previewImage.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            previewContainer.Add(previewImage);
            mainContainer.Add(previewContainer);
            
            nameLabel = new Label();
            nameLabel.style.flexGrow = 1;
            nameLabel.style.color = Theme.TextPrimary;
            nameLabel.style.fontSize = 13;
            nameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            // Ignoring picks lets presses on the text reach mainContainer's PointerDown handler.
            nameLabel.pickingMode = PickingMode.Ignore;
            mainContainer.Add(nameLabel);
            
            deleteButton = new Button(() =>
            {
                Debug.Log("Delete clicked: " + layerName);
                OnDeleteButtonClicked();
            });
            deleteButton.style.width = 28;
            deleteButton.style.height = 28;
            deleteButton.style.marginRight = 8;
            deleteButton.text = "×";
            deleteButton.style.fontSize = 16;
            deleteButton.style.backgroundColor = Color.clear;
            deleteButton.style.borderTopWidth = deleteButton.style.borderBottomWidth = 
                deleteButton.style.borderLeftWidth = deleteButton.style.borderRightWidth = 0;
            deleteButton.style.color = Theme.TextMuted;

            deleteButton.RegisterCallback<MouseEnterEvent>(evt =>
            {
                deleteButton.style.color = Theme.TextPrimary;
                deleteButton.style.backgroundColor = new Color(0.8f, 0.2f, 0.2f, 0.5f);
            });

            deleteButton.RegisterCallback<MouseLeaveEvent>(evt =>
            {
                deleteButton.style.color = Theme.TextMuted;
                deleteButton.style.backgroundColor = Color.clear;
            });

            mainContainer.Add(deleteButton);
            
            Add(mainContainer);
            // Kept outside mainContainer so hiding it collapses every descendant row while this
            // row stays visible.
            childrenContainer = new VisualElement();
            childrenContainer.style.marginLeft = 20;
            childrenContainer.style.display = DisplayStyle.None;
            Add(childrenContainer);
        }
        private void SubscribeName()
        {
            nameSubscription?.Dispose();
            nameSubscription = null;
            if (layerData == null) return;
            // A UniRx ReactiveProperty emits its current value on subscribe, so UpdateUI runs once
            // right away and again on every rename.
            nameSubscription = layerData.currentLayerName.Subscribe(_ =>
            {
                UpdateUI();
            });
        }

        void OnDeleteButtonClicked()
        {
            // Only the layer is published; removing it is left to whoever subscribes to the view's
            // subject.
            _hierarchyViewUIToolkit.layerDeleteRequestSubject.OnNext(layerData);
        }

        /// <summary>
        /// When previousDatas is null or has no entry with this id, isOpen and isSelected keep
        /// their current values, which are false on a new element.
        /// </summary>
        public void Init(LayerStructureManager.FlattenedLayerData flattenedData, List<LayerHierarchyViewUIToolkit.HierarchyElementData> previousDatas)
        {
            layerName = flattenedData.name;
            parentID = flattenedData.parentID;
            id = flattenedData.id;
            depth = flattenedData.depth;
            layerData = flattenedData.layerAbstract;
            // layerAbstract is dereferenced here, so it must be non-null.
            isGroup = flattenedData.layerAbstract.GetIsLayerGroup();

            var prevSave =
                previousDatas?.Find(d => d.id == id);
            if (prevSave != null)
            {
                isOpen = prevSave.isOpen;
                isSelected = prevSave.isSelect;
                
                toggleProperty.Value = prevSave.isSelect;
            }

            
            LayerDropTarget.Mark(mainContainer,id);
            
            UpdateUI();
            UpdatePreview();
            // Each Init replaces the previous subscription, and the label follows
            // name changes through it; UpdateUI reads the current name itself, so the value passed
            // in is ignored.
            SubscribeName();
            
            
        }

        private void UpdateUI()
        {
            // Padding goes on mainContainer only; the children also sit inside childrenContainer's
            // 20 px margin.
            mainContainer.style.paddingLeft = depth * 20;
            
            if (isGroup)
            {
                expandButton.style.visibility = Visibility.Visible;
                expandButton.text = isOpen ? "▼" : "▶";
                // Only groups change childrenContainer's display, so a non-group row's container
                // keeps whatever display it already had.
                childrenContainer.style.display = isOpen ? DisplayStyle.Flex : DisplayStyle.None;
            }
            else
            {
                expandButton.style.visibility = Visibility.Hidden;
            }
            
            // Re-reading the reactive name keeps LayerName current after a rename, not just the
            // value copied in Init.
            layerName = layerData.currentLayerName.Value;
            nameLabel.text = layerName;
            UpdateSelectionVisual();
        }

        private void UpdatePreview()
        {
            if (layerData == null)
            {
                previewImage.style.backgroundImage = null;
                return;
            }
            
            // The thumbnail wraps the texture held at this moment, so RefreshPreview must be
            // called if the property later holds a different texture.
            var renderTex = layerData.LayerRenderTextureProperty;
            if (renderTex != null)
            {
                previewImage.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(renderTex.Value));
            }
            else
            {
                previewImage.style.backgroundImage = null;
                // This dark fill is set only here and is not cleared on the texture path.
                previewImage.style.backgroundColor = Theme.SurfaceDark;
            }
        }

        public void RefreshPreview()
        {
            UpdatePreview();
        }

        /// <summary>
        /// Also overwrites any hover tint, so calling it on a hovered, unselected row resets it to
        /// Surface.
        /// </summary>
        private void UpdateSelectionVisual()
        {
            if (isSelected)
                mainContainer.style.backgroundColor = Theme.Selected;
            else
                mainContainer.style.backgroundColor = Theme.Surface;
        }

        public void AddChild(LayerHierarchyElement child)
        {
            // Adding a child that is already listed does nothing.
            if (!children.Contains(child))
            {
                children.Add(child);
                
                if (child.parent != null)
                {
                    // The child is taken out of its current visual parent before it goes into this
                    // row's container.
                    child.parent.Remove(child);
                }
                
                childrenContainer.Add(child);
            }
        }

        /// <summary>
        /// Empties both the logical list and the visual container so the two stay in step.
        /// </summary>
        public void ClearChildren()
        {
            children.Clear();
            childrenContainer.Clear();
        }

        /// <summary>
        /// Changes only this row's state and look; it does not call the view's OnElementSelected.
        /// </summary>
        public void SetSelected(bool selected)
        {
            isSelected = selected;
            toggleProperty.Value = selected;
            UpdateSelectionVisual();
        }

        #region Toggle

        void Toggle()
        {
            // Non-group rows ignore the expand button, which is also hidden for them.
            if (!isGroup) return;
            
            if (isOpen)
                Close();
            else
                Open();
        }

        public void Open()
        {
            if (!isGroup) return;
            
            isOpen = true;
            UpdateUI();
        }

        public void Close()
        {
            if (!isGroup) return;
            
            isOpen = false;
            UpdateUI();
        }
        public void TryForceOpen()
        {
            // Calls Open only on a closed group, which saves a redundant UpdateUI.
            if (isGroup && !isOpen)
            {
                Open();
            }
        }

        #endregion
    }
}
