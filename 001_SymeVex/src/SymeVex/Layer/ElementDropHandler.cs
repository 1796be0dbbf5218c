/*
 * Acts as an insert zone above or below one hierarchy row. Dropping a dragged row here sets this
 * row's id as the target and asks the shared LayerHierarchyView to insert the source above or
 * below it, as the serialized isUp flag chooses. Like ElementDragHandler, it needs
 * InjectionLayerHierarchyView before events arrive, and it hides its highlight whenever the view
 * signals the end of a drag.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using UniRx;

namespace SymeVex.Layer
{
    public class ElementDropHandler : MonoBehaviour , IDropHandler , IPointerEnterHandler , IPointerExitHandler
    {
        [SerializeField] private LayerHierarchyView layerHierarchyView;
        [SerializeField] private LayerHierarchyViewElement viewElement;
        [SerializeField] private Image highlight;
        /// <summary>
        /// Set per instance: a row carries one zone with this true and one with it false.
        /// </summary>
        [SerializeField] private bool isUp;
    
        /// <summary>
        /// layerHierarchyViewを注入します
        /// </summary>
        /// <param name="lhv"></param>
        public void InjectionLayerHierarchyView(LayerHierarchyView lhv)
        {
            layerHierarchyView = lhv;
            
            //Subscribe
            layerHierarchyView.OnEndSubject
                .Subscribe(_ =>
                {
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
        /// ドロップされた時の命令
        /// </summary>
        /// <param name="eventData"></param>
        public void OnDrop(PointerEventData eventData)
        {
            // Must come before the insert call, which reads targetID and then resets both ids.
            layerHierarchyView.TargetID = viewElement.id;

            if (isUp)
            {
                Debug.Log(viewElement.layerName + "の上");
                layerHierarchyView.DropForInsertUP();
            }
            else
            {
                Debug.Log(viewElement.layerName + "の下");
                layerHierarchyView.DropForInsertDown();
            }
            
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Unlike the row highlight in ElementDragHandler, there is no canBeParent check here,
            // because an insert above or below does not make this layer a parent.
            if (layerHierarchyView.anyElementDragging)
            {
                highlight.gameObject.SetActive(true);
            }
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            highlight.gameObject.SetActive(false);
        }
    }
}
