/*
 * Turns uGUI drag, drop and pointer events on one hierarchy row into calls on the shared
 * LayerHierarchyView. InjectionLayerHierarchyView must run before any event arrives, since every
 * handler dereferences layerHierarchyView. While a row is dragged, it writes its id as the source
 * and moves the floating drag image. A row that receives a drop writes its id as the target and
 * asks for an add-as-child move. The view's anyElementDragging flag is raised at drag begin and
 * cleared at drag end, and it is what lets rows light up on hover.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UniRx;


namespace SymeVex.Layer
{
    public class ElementDragHandler : MonoBehaviour ,IDragHandler, IBeginDragHandler , IEndDragHandler, IDropHandler , IPointerEnterHandler , IPointerExitHandler
    {
        [SerializeField] private LayerHierarchyView layerHierarchyView;
        [SerializeField] private LayerHierarchyViewElement viewElement;
        [SerializeField] private Image highlight;
        [SerializeField] private Toggle toggle;
        
        /// <summary>
        /// layerHierarchyViewを注入します
        /// </summary>
        /// <param name="lhv"></param>
        public void InjectionLayerHierarchyView(LayerHierarchyView lhv)
        {
            // AddTo(this) ties the subscription to this component's GameObject, so it ends when
            // the row is destroyed.
            layerHierarchyView = lhv;
            
            //Subscribe
            layerHierarchyView.OnEndSubject
                .Subscribe(_ =>
                {
                    // OnEndSubject fires on every Reset of the view, so a highlight left on by
                    // hovering is cleared after any drop, including drops on other rows.
                    highlight.gameObject.SetActive(false);
                })
                .AddTo(this);
        }

        /// <summary>
        /// ハイライトの非表示
        /// </summary>
        public void Init()
        {
            highlight.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// ドラッグ開始時
        /// </summary>
        /// <param name="eventData"></param>
        public void OnBeginDrag(PointerEventData eventData)
        {
            layerHierarchyView.anyElementDragging = true;
            toggle.isOn = true;
        }


        /// <summary>
        /// ドラッグ中
        /// </summary>
        /// <param name="eventData"></param>
        public void OnDrag(PointerEventData eventData)
        {
            // Rewritten on every drag event; DropForAddChild and both insert drops read it as the
            // layer being moved.
            layerHierarchyView.SourceID = viewElement.id;
            layerHierarchyView.OnDrag(viewElement.layerName);
        }

        /// <summary>
        /// ドロップされた時の命令
        /// </summary>
        /// <param name="eventData"></param>
        public void OnDrop(PointerEventData eventData)
        {
            layerHierarchyView.TargetID = viewElement.id;

            // TargetID must be set first because DropForAddChild reads both ids and then clears
            // them through Reset. The EventSystem runs the drop before the source's end-drag, so
            // sourceID is still set here.
            layerHierarchyView.DropForAddChild();
            
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            layerHierarchyView.anyElementDragging = false;
            // Reset runs here even when a drop already reset, so a drag released over no target
            // still hides the drag image and highlights.
            layerHierarchyView.Reset();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (layerHierarchyView.anyElementDragging)
            {
                // Only rows whose layer can be a parent light up, which matches the canBeParent
                // check in LayerStructureManager.TryAddChild.
                if (viewElement.layerAbstract.canBeParent)
                {
                    highlight.gameObject.SetActive(true);
                }
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            highlight.gameObject.SetActive(false);
        }
    }

}
