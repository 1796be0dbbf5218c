/*
 * Keeps at most one hierarchy row selected. Rows register while active, and whenever onElement
 * changes, every other registered row's toggleProperty is set false. The most recently selected
 * row is also kept in a queue.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UniRx;

namespace SymeVex.Layer
{
    public class TogglePropertyGroup : MonoBehaviour
    {
        [SerializeField] private List<LayerHierarchyViewElement> activeLayerHierarchyViewElements = new List<LayerHierarchyViewElement>();
        public ReactiveProperty<LayerHierarchyViewElement> onElement = new ReactiveProperty<LayerHierarchyViewElement>();

        /// <summary>
        /// The capacity of 2 is only an initial size; ResizeQueue is what bounds the count.
        /// </summary>
        private Queue<LayerHierarchyViewElement> preElement = new Queue<LayerHierarchyViewElement>(2);

        public List<LayerHierarchyViewElement> ActiveLayerHierarchyViewElements
        {
            get { return activeLayerHierarchyViewElements; }
        }
        
        public Queue<LayerHierarchyViewElement> PreElement
        {
            get { return preElement; }
        }

        private void Start()
        {
            onElement.Subscribe(value =>
            { 
                // Each new onElement is queued, and ResizeQueue then trims the queue to that
                // newest entry.
                preElement.Enqueue(value);
                ResizeQueue();
                foreach (var element in activeLayerHierarchyViewElements)
                {
                    // Rows that are already false emit nothing, since ReactiveProperty skips
                    // unchanged values. The row that set onElement is skipped.
                    if (element != onElement.Value)
                    {
                        element.toggleProperty.Value = false;
                    }
                }
            }).AddTo(this);
        }

        /// <summary>
        /// 自身を登録
        /// </summary>
        public void AddToGroup(LayerHierarchyViewElement element)
        {
            activeLayerHierarchyViewElements.Add(element);
        }

        /// <summary>
        /// 自身を削除
        /// </summary>
        /// <param name="element"></param>
        public void RemoveFromGroup(LayerHierarchyViewElement element)
        {
            activeLayerHierarchyViewElements.Remove(element);
        }

        private void ResizeQueue()
        {
            // Drops the oldest entry recursively until one remains. Example: a count of 2 goes to
            // 1, and a count of 1 or 0 is left as is.
            if (preElement.Count > 1)
            {
                preElement.Dequeue();
                ResizeQueue();
            }
        }
    }
}
