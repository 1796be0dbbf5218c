// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): UIDocument and PanelSettings. Documents with the same
// PanelSettings share one panel (a document without settings gets a panel of its own); the root element of a
// document fills its panel, whose size is the screen or the target texture, divided
// by the settings' scale.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class PanelSettings : ScriptableObject
    {
        [NonSerialized] internal RuntimePanel m_Panel;
        [NonSerialized] internal Func<Vector2, Vector2> screenToPanelSpace;

        public RenderTexture targetTexture { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public float sortingOrder { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = new Color(0, 0, 0, 0);

        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> screentoPanelSpaceFunction) => screenToPanelSpace = screentoPanelSpaceFunction;

        internal RuntimePanel Panel => m_Panel ??= new RuntimePanel(this);
    }

    public sealed class UIDocument : MonoBehaviour
    {
        [SerializeField] PanelSettings m_PanelSettings;
        [SerializeField] VisualTreeAsset sourceAsset;
        [SerializeField] float m_SortingOrder;

        // the live tree and panel are not copied when the object is instantiated
        [NonSerialized] TemplateContainer m_Root;
        [NonSerialized] RuntimePanel m_OwnPanel;
        [NonSerialized] bool m_Attached;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set
            {
                if (m_PanelSettings == value) return;
                bool attached = m_Attached;
                Detach();
                m_PanelSettings = value;
                if (attached) Attach();
            }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set
            {
                sourceAsset = value;
                if (m_Root == null) return;
                m_Root.Clear();
                sourceAsset?.CloneTree(m_Root);
            }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set { m_SortingOrder = value; if (m_Attached) { Detach(); Attach(); } }
        }

        /// <summary>The document's root, made (with the asset's tree) on first use and put in the panel.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null)
                {
                    m_Root = new TemplateContainer(name + "-container");
                    m_Root.name = name + "-container";
                    m_Root.AddToClassList("unity-ui-document__root");
                    m_Root.StretchToParentSize();
                    m_Root.pickingMode = PickingMode.Ignore;
                    sourceAsset?.CloneTree(m_Root);
                    Attach();
                }
                return m_Root;
            }
        }

        RuntimePanel TargetPanel => m_PanelSettings != null ? m_PanelSettings.Panel : m_OwnPanel ??= new RuntimePanel(null);

        void OnEnable()
        {
            if (m_Root == null) _ = rootVisualElement; else Attach();
        }

        void OnDisable() => Detach();

        void OnDestroy() => Detach();

        static readonly Dictionary<VisualElement, UIDocument> s_Documents = new Dictionary<VisualElement, UIDocument>();

        void Attach()
        {
            if (m_Attached || m_Root == null) return;
            var tree = TargetPanel.visualTree;
            int index = 0;
            // documents are ordered by sortingOrder, later ones drawn (and picked) above
            while (index < tree.hierarchy.childCount && s_Documents.TryGetValue(tree.hierarchy[index], out var other) && other.m_SortingOrder <= m_SortingOrder) index++;
            tree.hierarchy.Insert(index, m_Root);
            s_Documents[m_Root] = this;
            m_Attached = true;
        }

        void Detach()
        {
            if (!m_Attached) return;
            m_Attached = false;
            s_Documents.Remove(m_Root);
            var panel = m_Root.elementPanel;
            m_Root.RemoveFromHierarchy();
            if (panel != null && panel.visualTree.hierarchy.childCount == 0)
            {
                // an empty panel is let go; the next document with these settings gets a new one
                panel.Dispose();
                if (panel.settings != null && panel.settings.m_Panel == panel) panel.settings.m_Panel = null;
                if (panel == m_OwnPanel) m_OwnPanel = null;
            }
        }
    }
}
