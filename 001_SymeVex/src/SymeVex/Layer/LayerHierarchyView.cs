/*
 * Builds and drives the uGUI layer hierarchy. Whenever LayerStructureManager reports a tree
 * update, every row is parked in a hidden pool. One row per flattened tree entry is then taken
 * from the pool or instantiated, and rows are reparented under their parent rows. Each row's open
 * and selected state is saved by id before the rebuild and handed to its Init so it can be
 * restored. Rows report drags and drops back here through SourceID, TargetID and the drop methods,
 * which forward to the command handler and then Reset the drag state.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UniRx;
using UnityEngine.Serialization;
using Input = UnityEngine.Input;
using Object = UnityEngine.Object;


namespace SymeVex.Layer
{
    public class LayerHierarchyView : MonoBehaviour
    {
        [SerializeField] private GameObject elementPrefab;
        [SerializeField] private Transform contentTrans;
        [SerializeField] private Transform poolTrans;
        [HeaderAttribute("Run Time")]
        [SerializeField] private List<GameObject> elementObjList = new List<GameObject>();
        /// <summary>
        /// Holds parked rows, inactive and under poolTrans. They are reused before any new row is
        /// instantiated.
        /// </summary>
        [SerializeField] private List<GameObject> elemtnPool = new List<GameObject>();
        [SerializeField] private Command.LayerStructureManagerCommandHandler layerStructureManagerCommandHandler;
        /// <summary>
        /// Per-id open and select snapshot, taken at the start of each rebuild; each row reads it
        /// in Init.
        /// </summary>
        [SerializeField] private List<HierarchyElementData> previousElemenDatas = new List<HierarchyElementData>();

        public IObservable<LayerAbstract> OnLayerSelect
        {
            get { return layerSelectSubject; }
        }

        public IObservable<bool> IsDrag
        {
            get { return isDragSubject; }
        }

        public IObservable<LayerAbstract> OnLayerDeleteRequestRequest
        {
            get { return layerDeleteRequestSubject;}
        }
        
        
        /// <summary>
        /// Fires on every Reset; drag and drop handlers hide their highlights on it.
        /// </summary>
        public Subject<Unit> OnEndSubject = new Subject<Unit>();
        public Subject<LayerAbstract> layerSelectSubject = new Subject<LayerAbstract>();
        private Subject<bool> isDragSubject = new Subject<bool>();
        public Subject<LayerAbstract> layerDeleteRequestSubject = new Subject<LayerAbstract>();
        
        [SerializeField] private VirtualDragImage virtualDragImage;
        [SerializeField] private RectTransform virtualDragImageRect;
        [SerializeField] private RectTransform canvasRect;
        [SerializeField] private Camera uiCamera;
        [SerializeField] private string sourceID;
        [SerializeField] private string targetID;

        public string SourceID
        {
            set { sourceID = value; }
        }

        public string TargetID
        {
            set { targetID = value; }
        }
        

        /// <summary>
        /// Raised by a row at drag begin and cleared by Reset and at drag end; hover handlers read
        /// it to decide whether to highlight.
        /// </summary>
        public bool anyElementDragging = false;
        
        /// <summary>
        /// ヒエラルキービューの保持用
        /// </summary>
        [Serializable]
        public class HierarchyElementData
        {
            public string id;
            public bool isOpen;
            public bool isSelect;
        }

        private async void Awake()
        {
            // Nothing is built here directly. Rows first appear on the manager's first
            // UpdateStructure, which LayerStructureManager makes in its Start.
            layerStructureManagerCommandHandler.LayerStructureManager.OnUpdateTree.Subscribe(_ =>
            {
                UpdateHierarchy();
            }).AddTo(this);
        }

        private void UpdateHierarchy()
        {
            // Cleared before capture so only rows that exist in the current rebuild contribute
            // saved state.
            previousElemenDatas.Clear();

            //現在のElementをプールへ入れる
            for (int i = elementObjList.Count - 1; i >= 0; i--)//プールへ入れた要素がリムーブされていくので末尾から回す。
            {
                GameObject element = elementObjList[i];
                LayerHierarchyViewElement viewElement = element.GetComponent<LayerHierarchyViewElement>();
                //データを保持
                HierarchyElementData preData = new HierarchyElementData();
                preData.id = viewElement.id;
                preData.isOpen = viewElement.IsOpen;
                preData.isSelect = viewElement.toggleProperty.Value;
                previousElemenDatas.Add(preData);
                
                element.SetActive(false);
                elementObjList.Remove(element);
                elemtnPool.Add(element);
                element.transform.SetParent(poolTrans);
            }
            
            //最新のレイヤーを取得し生成
            foreach (var layerUpdate in layerStructureManagerCommandHandler.LayerStructureManager.FlattenedLayerTree)
            {
                // Pooled rows were injected when they were first instantiated, so only
                // CreateElement calls InjectionLayerHierarchyView.
                if (elemtnPool.Count != 0)
                {
                   CreateElementFromPool(layerUpdate); 
                }
                else
                {
                    CreateElement(layerUpdate);
                }
                
            }
            
            //SetupChildren
            SetupChildrenTransform();
            
        }

        /// <summary>
        /// 子要素のTransform設定を行う
        /// </summary>
        private void SetupChildrenTransform()
        {
            // Pairs rows in O(n²). For each row, every other row whose parentID equals its id is
            // added to its elementChildren and becomes its transform child. Because elementObjList
            // follows the pre-order flattened tree, siblings are appended in tree order and
            // nesting builds up level by level.
            foreach (var element in elementObjList)
            {
                LayerHierarchyViewElement parent = element.GetComponent<LayerHierarchyViewElement>();
                
                //ペアを登録
                foreach (var child in elementObjList)
                {
                    // Needed because root rows carry their own id as parentID, which
                    // FlattenLayerTree passes for roots; without this skip a root would be made
                    // its own child.
                    if (child == element)
                    {
                        continue;
                    }

                    LayerHierarchyViewElement childElement = child.GetComponent<LayerHierarchyViewElement>(); 
                    if (childElement.parentID == parent.id)
                    {
                        parent.elementChildren.Add(childElement);
                        child.transform.SetParent(element.transform);
                        parent.Close();
                    }
                }
                // This also runs for rows without children, setting isOpen false and showing the
                // lower insert zone.
                parent.Close();
            }
        }

        private void CreateElementFromPool(LayerStructureManager.FlattenedLayerData flattenedLayerData)
        {
            // Takes from the front; any pooled row fits any layer because Init rewrites all of its
            // data.
            GameObject element = elemtnPool[0];
            elemtnPool.RemoveAt(0);
            element.SetActive(true);
            element.transform.SetParent(contentTrans);
            
            
            LayerHierarchyViewElement layerHierarchyViewElement = element.GetComponent<LayerHierarchyViewElement>();
            
            //初期化
            layerHierarchyViewElement.Init(flattenedLayerData,previousElemenDatas);
            elementObjList.Add(element);
        }
        
        private void CreateElement(LayerStructureManager.FlattenedLayerData flattenedLayerData)
        {
            //ゲームオブジェクトの生成
            GameObject element =  Instantiate(elementPrefab, contentTrans);
            LayerHierarchyViewElement layerHierarchyViewElement = element.GetComponent<LayerHierarchyViewElement>();
            
            layerHierarchyViewElement.InjectionLayerHierarchyView(this);
            //初期化
            layerHierarchyViewElement.Init(flattenedLayerData,previousElemenDatas);
            elementObjList.Add(element);
        }

        public void DropForAddChild()
        {
            layerStructureManagerCommandHandler.AddChild(sourceID,targetID);
            // The target row's TryForceOpen waits two frames, one more than the wait in Init
            // before that row closes and restores its saved state.
            TryForceOpen(targetID);
            Reset();
        }

        /// <summary>
        /// 設定に基づき、一時的に開く
        /// </summary>
        /// <param name="targetID"></param>
        public void TryForceOpen(string targetID)
        {
            foreach (var elementObj in elementObjList)
            {
                LayerHierarchyViewElement element = elementObj.GetComponent<LayerHierarchyViewElement>();
                if (element.id == targetID)
                {
                    element.TryForceOpen();
                }
            }
        }

        /// <summary>
        /// Uses the same id search as TryForceOpen but waits one frame before searching, on top of
        /// the element's own two-frame wait.
        /// </summary>
        public async void TryForceOpenDelay(string targetID)
        {
            await UniTask.DelayFrame(1); 
            foreach (var elementObj in elementObjList)
            {
                LayerHierarchyViewElement element = elementObj.GetComponent<LayerHierarchyViewElement>();
                if (element.id == targetID)
                {
                    element.TryForceOpen();
                }
            }
        }

        public void DropForInsertUP()
        {
            layerStructureManagerCommandHandler.InsertUp(sourceID,targetID);
            Reset();
        }

        public void DropForInsertDown()
        {
            layerStructureManagerCommandHandler.InsertDown(sourceID,targetID);
            Reset();
        }
        
        /// <summary>
        /// ドラッグ中
        /// </summary>
        public void OnDrag(string layerName)
        {
            // Called on every drag event by the dragged row. IsDrag emits true each time, not only
            // once, so rows re-run their low-light check on every move.
            virtualDragImage.gameObject.SetActive(true);
            virtualDragImage.OnDrag(layerName);
            isDragSubject.OnNext(true);
            Vector2 result;
            // Converts the mouse position into canvasRect's local space using uiCamera, then
            // places the floating image there.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect,Input.mousePosition, uiCamera, out result);
            virtualDragImageRect.anchoredPosition = result;
        }

        /// <summary>
        /// ドロップ終了時のリセット
        /// </summary>
        public void Reset()
        {
            // Runs after each drop and again at drag end, so every step here must tolerate running
            // twice. Clearing both ids means a later drop needs a fresh drag to set the source
            // again.
            virtualDragImage.gameObject.SetActive(false);
            OnEndSubject.OnNext(Unit.Default);
            anyElementDragging = false;
            isDragSubject.OnNext(false);
            sourceID = "";
            targetID = "";
        }

        private void OnDestroy()
        {
            OnEndSubject.Dispose();
            layerSelectSubject.Dispose();
            isDragSubject.Dispose();
        }
    }
}
