/*
 * Represents one row of the uGUI layer hierarchy and keeps its selection, expand state and
 * highlights in step with the shared LayerHierarchyView. InjectionLayerHierarchyView runs once, on
 * a freshly instantiated row: it wires the drag and insert handlers, joins the TogglePropertyGroup
 * and links toggleProperty to the view's selection subject. Init runs on every rebuild to load a
 * layer's data and restore saved state. Open and Close show or hide the rows in elementChildren,
 * which LayerHierarchyView fills right after Init. Update sets the expand button and upper insert
 * zone from children, sibling position and depth.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using UniRx;

namespace SymeVex.Layer
{
    public class LayerHierarchyViewElement : MonoBehaviour
    {
        [HeaderAttribute("uGUI")]
        [SerializeField] private TMP_Text text;
        [SerializeField] private Button triangleButton;
        /// <summary>
        /// Tracks whether elementChildren are shown; LayerHierarchyView saves it before each
        /// rebuild.
        /// </summary>
        [SerializeField] private bool isOpen;
        [SerializeField] private Vector3 openButtonRot;
        [SerializeField] private Vector3 closeButtonRot;
        [SerializeField] private ElementDragHandler elementDragHandler;
        [SerializeField] private ElementDropHandler upInsert;
        [SerializeField] private ElementDropHandler downInsert;
        [SerializeField] private Toggle toggle;
        private TogglePropertyGroup togglePropertyGroup;
        [SerializeField] private Button deleteButton;
        [SerializeField] private GameObject lowLightObj;
        [SerializeField]
        private RawImage previewRawImage;
        
        /// <summary>
        /// Filled by LayerHierarchyView.SetupChildrenTransform after Init; cleared at the start of
        /// Init.
        /// </summary>
        public List<LayerHierarchyViewElement> elementChildren = new List<LayerHierarchyViewElement>();
        public string layerName;
        public string parentID;
        public string id;
        public int depth;
        public LayerAbstract layerAbstract;
        /// <summary>
        /// Drives selection: true makes this row the group's onElement, and the group then switches
        /// every other registered row off.
        /// </summary>
        public ReactiveProperty<bool> toggleProperty = new ReactiveProperty<bool>();

        /// <summary>
        /// Holds subscriptions tied to the current layer. They are disposed at the start of each
        /// Init, so a reused row stops following its previous layer; subscriptions that outlive
        /// rebinding use AddTo(this) instead.
        /// </summary>
        private List<IDisposable> disposables = new List<IDisposable>();

        public TogglePropertyGroup TogglePropertyGroup
        {
            get { return togglePropertyGroup; }
        }
        
        /// <summary>
        /// Guards OnEnable. Instantiate runs the first OnEnable before injection, while
        /// togglePropertyGroup is still null.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// LayerHierarchyViewを注入します
        /// </summary>
        /// <param name="lhv"></param>
        public void InjectionLayerHierarchyView(LayerHierarchyView lhv)
        {
            elementDragHandler.InjectionLayerHierarchyView(lhv);
            elementDragHandler.Init();
            
            upInsert.InjectionLayerHierarchyView(lhv);
            upInsert.Init();
            
            downInsert.InjectionLayerHierarchyView(lhv);
            downInsert.Init();

            // Expects a TogglePropertyGroup on the same GameObject as the view.
            togglePropertyGroup = lhv.GetComponent<TogglePropertyGroup>();
            togglePropertyGroup.AddToGroup(this);
            
            toggleProperty.AsObservable().Subscribe(value =>
            {
                if (value)
                {
                    // Setting onElement makes TogglePropertyGroup turn every other active row off.
                    togglePropertyGroup.onElement.Value = this;
                    lhv.layerSelectSubject.OnNext(layerAbstract);
                    // SetIsOnWithoutNotify updates the uGUI toggle without firing its
                    // onValueChanged.
                    toggle.SetIsOnWithoutNotify(true);
                }
                else
                {
                    lhv.layerSelectSubject.OnNext(null);
                    toggle.SetIsOnWithoutNotify(false);
                }

            }).AddTo(this);

            deleteButton.OnClickAsObservable().Subscribe(_ =>
            {
                lhv.layerDeleteRequestSubject.OnNext(layerAbstract);
            }).AddTo(this);
            
            //ドラッグ中 ハイライトを逆にする
            lhv.IsDrag.Subscribe(value =>
            {
                // While a drag is in progress, only Feedback layers get the low-light overlay. Any
                // false on IsDrag hides it for every row.
                if (value)
                {
                    if (layerAbstract.CurrentLayerType == LayerType.Feedback)
                    {
                        lowLightObj.SetActive(true);
                    }
                }
                else
                {
                    lowLightObj.SetActive(false);
                }
            }).AddTo(this);

            isInitialized = true;
        }

        private void OnEnable()
        {
            // Re-joins the group when a pooled row is reactivated. toggleProperty is reset so a
            // reused row starts unselected until Init restores its state.
            if (isInitialized)
            {
                togglePropertyGroup.AddToGroup(this); 
            }
            toggleProperty.Value = false;
        }

        private void OnDisable()
        {
            toggleProperty.Value = false;
            togglePropertyGroup.RemoveFromGroup(this);
        }
        
        public bool IsOpen
        {
            get { return isOpen; }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="data"></param>
        /// <param name="preDatas"></param>
        public async void Init(LayerStructureManager.FlattenedLayerData data,List<LayerHierarchyView.HierarchyElementData> preDatas)
        {
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }
            disposables.Clear();
            
            //データを初期化
            layerName = data.name;
            parentID = data.parentID;
            id = data.id;
            depth = data.depth;
            layerAbstract = data.layerAbstract;
            // Added to disposables, so it ends on the next Init.
            layerAbstract.OnRenderTextureChanged.Subscribe(texture =>
            {
                previewRawImage.texture = texture;
            }).AddTo(disposables);
            
            //中身を設定
            gameObject.name = layerName;
            text.text = layerName;
            elementChildren.Clear();
            
            // The one-frame wait lets SetupChildrenTransform fill elementChildren before Close
            // hides them.
            await UniTask.DelayFrame(1);
            Close();
            
            // flagCount counts saved entries with a different id. If it equals the total, this id
            // was absent from the previous rebuild, and the row is selected a frame later.
            // Example: saved ids A and B with this row C gives flagCount 2, which equals Count 2,
            // so C is selected. An empty list gives 0 equals 0 too.
            int flagCount = 0;
            foreach (var data1 in preDatas)
            {
                if (this.id == data1.id)
                {
                    if (data1.isOpen)
                    {
                        Open();
                    }
                    else
                    {
                        Close();
                    }
                    
                    if (data1.isSelect)
                    {
                        toggleProperty.Value = true;
                    }
                }
                else
                {
                    flagCount++;
                }
            }
            
            if (flagCount == preDatas.Count)
            {
                await UniTask.DelayFrame(1);
                // Selecting it makes TogglePropertyGroup deselect every other registered row.
                toggleProperty.Value = true;
            }
            
            // A layer with an empty child list ends closed, whatever state was restored above.
            if (layerAbstract.TryGetChildren(out var children))
            {
                if (children.Count<=0)
                {
                    Close();
                }
            }
            
            // The label then follows currentLayerName; this subscription sits in disposables and
            // ends on the next Init.
            SubscribeLayerProperty();
        }

        private void SubscribeLayerProperty()
        {
            layerAbstract.currentLayerName.
                AsObservable().
                Subscribe(value =>
                {
                    text.text = value;
                }).AddTo(disposables);
        }

        private void Awake()
        {
            //表示閉じるボタンの設定
            triangleButton.onClick.AsObservable().Subscribe(_ =>
            {
                OnClick();
            }).AddTo(this);
            
            // The synthetic click goes through Button.OnPointerClick, which invokes onClick, and
            // so OnClick, if the button is active and interactable. The Close that follows leaves
            // the row closed either way.
            triangleButton.OnPointerClick(new PointerEventData(null));
            Close();
        }
        
        /// <summary>
        /// 閉じるボタンクリック時
        /// </summary>
        private void OnClick()
        {
            if (isOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// 下の階層を開く
        /// </summary>
        public void Open()
        {
            //下の階層を表示
            foreach (var element in elementChildren)
            {
                element.gameObject.SetActive(true);
                // Inside the loop, so the button is rotated only when children exist.
                triangleButton.transform.eulerAngles = openButtonRot;
            }

            isOpen = true;
            // The lower insert zone is hidden while the row is open; Close shows it again.
            downInsert.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// 下の階層をずっと後に開く
        /// </summary>
        public async void TryForceOpen()
        {
            // Waits one frame longer than Init does before it closes and restores state, so when
            // both start in the same frame this Open comes last.
            await UniTask.DelayFrame(2);

            if (elementChildren.Count > 0)
            {
                Open();  
            } 
        }
        
        
        /// <summary>
        /// 下の階層を閉じる
        /// </summary>
        public void Close()
        {
            //下の階層を閉じる
            foreach (var element in elementChildren)
            {
                element.gameObject.SetActive(false);
                triangleButton.transform.eulerAngles = closeButtonRot;
            } 

            isOpen = false;
            downInsert.gameObject.SetActive(true);
        }

        void Update()
        {
            // Recomputed every frame because elementChildren and sibling order change with
            // rebuilds and drops.
            if (elementChildren.Count == 0)
            {
                triangleButton.gameObject.SetActive(false);
            }
            else
            {
               triangleButton.gameObject.SetActive(true);
            }


            // The upper insert zone shows on the first sibling under its transform parent, or on
            // any row at depth 1. Example: a root row at sibling index 2 with depth 0 gets none,
            // while the same row at depth 1 gets one.
            if (transform.GetSiblingIndex() == 0)
            {
                upInsert.gameObject.SetActive(true); 
            }
            else
            {
                upInsert.gameObject.SetActive(false); 
            }

            if (depth == 1)
            {
                upInsert.gameObject.SetActive(true);
            }
            
            
        }
    }
}
