/*
 * Owns the layer tree. layerTree holds the root layers, and each layer's children are reached
 * through TryGetChildren. Every move detaches the layer with MakeLayerFree, reattaches it, and
 * calls UpdateStructure. UpdateStructure rebuilds the pre-order flattenedLayerTree and the flat
 * layerList, then emits OnUpdateTree, which the hierarchy view rebuilds on. The drag-driven moves
 * use CheckTreeRule to reject a move onto the layer itself or into its own descendants, and after
 * a successful move they commit LayerHistory when an instance exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniRx;

namespace SymeVex.Layer
{
    public class LayerStructureManager : MonoBehaviour , ILayerList
    {
        /// <summary>
        /// Root layers only, in display order.
        /// </summary>
        [SerializeField] private List<LayerAbstract> layerTree = new List<LayerAbstract>();
        [Serializable]
        public class FlattenedLayerData
        {
            public string name;
            public string parentID;
            public string id;
            public int depth;
            public LayerAbstract layerAbstract;
        }

        public List<FlattenedLayerData> FlattenedLayerTree
        {
            get { return flattenedLayerTree;}
        }

        public List<LayerAbstract> LayerTree
        {
            get { return layerTree;}
        }

        public System.IObservable<Unit> OnUpdateTree
        {
            get
            {
                return updateSubject;
            }
        }
        
        /// <summary>
        /// Pre-order: each parent entry comes before its children, and siblings keep their order.
        /// </summary>
        [SerializeField] private List<FlattenedLayerData> flattenedLayerTree = new List<FlattenedLayerData>();
        /// <summary>
        /// Same order as flattenedLayerTree; GetLayerList returns it.
        /// </summary>
        private List<LayerAbstract> layerList = new List<LayerAbstract>();
        [Header("Debug")]
        [SerializeField] private string topID;
        [Space]
        [SerializeField] private string sourceID;
        [SerializeField] private string targetID;

        private Subject<Unit> updateSubject = new Subject<Unit>();

        void Start()
        {
            // This first UpdateStructure produces the first OnUpdateTree emission and so the first
            // hierarchy build.
            UpdateStructure();
        }

        public void AddNewLayer(LayerAbstract sourceLayer)
        {
            // Appended as a root at the end of the tree.
            layerTree.Add(sourceLayer);
            UpdateStructure();
        }

        /// <summary>
        /// ヒエラルキー内のLayerをGUIDから検索し返す
        /// </summary>
        /// <param name="id"></param>
        /// <returns>見つからない場合はnullを返す</returns>
        public LayerAbstract FindLayerFromID(string id)
        {
            // Searches the flattened list, so it finds layers at any depth, but only those present
            // at the last UpdateStructure.
            foreach (var flattenedLayer in flattenedLayerTree)
            {
                if (flattenedLayer.id == id)
                {
                    return flattenedLayer.layerAbstract;
                }
            }

            return null;
        }

        /// <summary>
        /// 自分自身を親に入れるのを防止する
        /// </summary>
        bool IsParentSafe(LayerAbstract sourceLayer ,LayerAbstract targetLayer)
        {
            bool result = false;
            LayerAbstract parent;
            // Walks up from targetLayer: the result is false if sourceLayer is met as an ancestor,
            // and true once a layer with no parent is reached. Example: in the tree A>B>C with
            // source A and target C, C's parent B is not A, B's parent is A, so the result is
            // false and A cannot go under its grandchild.
            if (targetLayer.TryGetParent(out parent))
            {
                if (parent == sourceLayer)
                {
                    result = false;
                }
                else
                {
                    result = IsParentSafe(sourceLayer,parent);   
                }
            }
            else
            {
                result = true;
            }

            return result;
        }
        
        /// <summary>
        /// 親子入れ替えの是非を判部する
        /// </summary>
        /// <returns></returns>
        bool CheckTreeRule(LayerAbstract sourceLayer,LayerAbstract targetLayer)
        {
            if (sourceLayer == null || targetLayer == null)
            {
                return false;
            }
            
            bool isParentSafe = false;
            bool isSelfASelf = false;
            bool finalResult = false;
            isParentSafe = IsParentSafe(sourceLayer,targetLayer);

            // IsParentSafe does not catch source equal to target, so this test covers a drop onto
            // the layer itself; isSelfASelf is true only when the two differ.
            if (sourceLayer == targetLayer)
            {
                isSelfASelf = false;
            }
            else
            {
                isSelfASelf = true;
            }

            if (isParentSafe && isSelfASelf)
            {
                finalResult = true;
            }
            //デバッグ
            Debug.Log("parent"+ isParentSafe + "self" + isSelfASelf);
            
            return finalResult;
        }
        
        /// <summary>
        /// 追加する
        /// </summary>
        public bool TryAddChild(LayerAbstract sourceLayer, LayerAbstract targetLayer)
        {
            if (!CheckTreeRule(sourceLayer,targetLayer))
            {
                return false;
            }
            
            // Only targets with canBeParent accept children; otherwise the source is not detached.
            if (targetLayer.canBeParent)
            {
                // Detaching first removes the layer from its old parent or from layerTree before
                // the new parent adds it.
                MakeLayerFree(sourceLayer);

                if (targetLayer.TryAddChild(sourceLayer))
                {
                    UpdateStructure();
                    LayerHistory.instance?.CommitNow();
                    return true;
                }
                return false;
            }

            return false;
        }
        
        /// <summary>
        /// 上に挿入する
        /// </summary>
        /// <param name="sourceLayer"></param>
        /// <param name="targetLayer"></param>
        public bool TryInsertAbove(LayerAbstract sourceLayer, LayerAbstract targetLayer)
        {
            if (!CheckTreeRule(sourceLayer,targetLayer))
            {
                return false;
            }
            
            MakeLayerFree(sourceLayer);
            LayerAbstract result;
            if (targetLayer.TryGetParent(out result))
            {
                List<LayerAbstract> elementChildren;
                if (result.TryGetChildren(out elementChildren))
                {
                    // The index is read after MakeLayerFree, so a removed sibling has already
                    // shifted it. Example: siblings [S, X, T] with source S and target T become
                    // [X, T] after removal; T is at 1, and inserting at 1 gives [X, S, T].
                    int targetIndex = elementChildren.IndexOf(targetLayer);
                    Debug.Log("index" + targetIndex);
                    result.TryInsertChild(targetIndex,sourceLayer);
                }
            }
            else
            {
                // Roots live in layerTree itself, so the insert happens there.
                int targetIndex = layerTree.IndexOf(targetLayer);
                layerTree.Insert(targetIndex,sourceLayer);
            }
            
            UpdateStructure();
            LayerHistory.instance?.CommitNow();
            return true;
        }
        
        /// <summary>
        /// 下に挿入する
        /// </summary>
        /// <param name="sourceLayer"></param>
        /// <param name="targetLayer"></param>
        public bool TryInsertBelow(LayerAbstract sourceLayer, LayerAbstract targetLayer)
        {
            if (!CheckTreeRule(sourceLayer,targetLayer))
            {
                return false;
            }
            
            MakeLayerFree(sourceLayer);
            LayerAbstract result;
            if (targetLayer.TryGetParent(out result))
            {
                List<LayerAbstract> elementChildren;
                if (result.TryGetChildren(out elementChildren))
                {
                    int targetIndex = elementChildren.IndexOf(targetLayer);
                    result.TryInsertChild(targetIndex + 1,sourceLayer);
                }
            }
            else
            {
                int targetIndex = layerTree.IndexOf(targetLayer);
                // targetIndex + 1 equals Count when the target is last, which List.Insert accepts
                // as an append.
                layerTree.Insert(targetIndex + 1,sourceLayer);
            }
            
            UpdateStructure();
            LayerHistory.instance?.CommitNow();
            return true;
        }

        public void InsertAtIndexOfLayetTree(LayerAbstract sourceLayer, int index)
        {
            // No CheckTreeRule and no history commit here; index applies to the tree after
            // sourceLayer has been detached.
            MakeLayerFree(sourceLayer);
            layerTree.Insert(index, sourceLayer);
            UpdateStructure();
        }

        public void InsertAtIndexOfGroupLayer(LayerAbstract sourceLayer, int index, LayerAbstract groupLayer)
        {
            // Same as above, but index applies to groupLayer's child list after detaching.
            MakeLayerFree(sourceLayer);
            groupLayer.TryInsertChild(index, sourceLayer);
            UpdateStructure();
        }

        /// <summary>
        /// 所属をリストに戻す
        /// </summary>
        /// <param name="layerAbstract"></param>
        public void MakeLayerFree(LayerAbstract layerAbstract)
        {
            LayerAbstract result;
            // A layer with a parent is removed from its parent's children. Otherwise it is treated
            // as a root and removed from layerTree, and List.Remove does nothing if it is not
            // there.
            if (layerAbstract.TryGetParent(out result))
            {
                result.TryRemoveChild(layerAbstract);
            }
            else
            {
                layerTree.Remove(layerAbstract);
            }
        }



        /// <summary>
        /// レイヤー情報を更新する
        /// </summary>
        public void UpdateStructure()
        {
            // Order matters: layerList is built from the freshly flattened list, and OnUpdateTree
            // subscribers read the rebuilt data.
            FlattenLayerTree();
            UpdateLayerList();
            updateSubject.OnNext(Unit.Default);
        }

        private void FlattenLayerTree()
        {
            flattenedLayerTree.Clear();
            foreach (var tree in layerTree)
            {
                // Roots pass their own guid as parentID at depth 0;
                // LayerHierarchyView.SetupChildrenTransform skips a row matching itself for this
                // reason.
                FlattenLayer(tree,tree.CurrentGuid,0);
            }
        }
        
        private void FlattenLayer(LayerAbstract layerAbstract , string parentID , int depth)//子を持つ場合再帰的にこれを呼び出す
        {
            Layer2FlattenLayerData(layerAbstract,parentID,depth);

            // Children are visited right after their parent entry. Example: root A with children B
            // and C, followed by root D, yields A at 0, B at 1, C at 1, D at 0.
            if (layerAbstract.canBeParent)
            {
                List<LayerAbstract> layerAbstracts = new List<LayerAbstract>(); 
                
                if (layerAbstract.TryGetChildren(out layerAbstracts))
                {
                    // Every child sits one level deeper than its parent, whatever its position
                    // among its siblings.
                    int depthResult = depth + 1;
                    foreach (var child in layerAbstracts)
                    {
                        FlattenLayer(child,layerAbstract.CurrentGuid,depthResult);
                    }
                }
            }
        }

        private void Layer2FlattenLayerData(LayerAbstract layerAbstract , string parentID , int depth)
        {
            FlattenedLayerData result = new FlattenedLayerData();
            result.parentID = parentID;
            result.id = layerAbstract.CurrentGuid;
            result.name = layerAbstract.CurrentLayerName;
            result.depth = depth;
            result.layerAbstract = layerAbstract;
            flattenedLayerTree.Add(result);
        }

        public void UpdateLayerList()
        {
            layerList.Clear();
            foreach (var tree in flattenedLayerTree)
            {
                layerList.Add(tree.layerAbstract);
            }
        }

        /// <summary>
        /// Returns the live list, which the next UpdateStructure clears and refills.
        /// </summary>
        public List<LayerAbstract> GetLayerList()
        {
            return layerList;
        }
    }
}
