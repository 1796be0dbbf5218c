/*
 * A container layer that keeps an ordered list of child layers and composites them by moving each
 * child's output RawImage under rawImageParent. Adding, inserting or removing a child updates
 * parent links and then rebuilds the canvas hierarchy, and the previous RawImages are reverted
 * before the new set is placed. When layer data is gathered, each non-null child's data is
 * serialized to a JSON string and stored in the group's data. Init copies the shared layer
 * settings from the incoming GroupLayerData. The group has no content of its own, so the
 * content-rendering methods return false.
 */
using System;
using System.Collections.Generic;
using SymeVex.Content;
using SymeVex.Layer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Layer
{
    public class GroupLayer : LayerAbstract
    {
        [Serializable]
        public class GroupLayerData : PolymorphicLayerData
        {
            /// <summary>
            /// One JSON string per non-null child, in child order. It is rebuilt from scratch each
            /// time the layer data is gathered.
            /// </summary>
            [PackagePolymorphicJson] public List<string> childrenLayerDataJson = new();
        }

        [SerializeField] private GroupLayerData groupLayerData;

        [Header("RawImage")]
        [SerializeField]
        private Transform rawImageParent;

        [SerializeField] private List<LayerAbstract> currentChildrenLayer = new();
        /// <summary>
        /// The child RawImages moved by the last rebuild, kept so they can be reverted before the
        /// next one.
        /// </summary>
        private List<LayerOutputRawImage> childOutputRawImages = new();
        [SerializeField] private List<RenderTexture> renderTextures = new();

        public override void Init(PolymorphicLayerData _polymorphiclayerData, int x, int y)
        {
            // A fresh empty instance is created here, and it is what polymorphiclayerData
            // references when Init ends, not the passed data.
            groupLayerData = new GroupLayerData();
            base.Init(_polymorphiclayerData, x, y);
            canBeParent = true;
            foreach (var child in currentChildrenLayer)
                child.SetParent(this);

            // The passed data must be a GroupLayerData; otherwise `as` yields null and the next
            // line throws.
            var data = _polymorphiclayerData as GroupLayerData;
            currentLayerType = data.layerType;
            currentWindowPosition = data.windowPosition;
            currentBlendMode.Value = data.blendMode;
            currentOpacity.Value = data.opacity;
            currentCanvasPos.Value = data.canvasPos;
            currentCanvasRot.Value = data.canvasRot;
            currentCanvasScale.Value = data.canvasScale;
            currentRectMaskPadding.Value = data.rectMaskPadding;
            currentRectMaskSoftness.Value = data.rectMaskSoftness;
            polymorphiclayerData = groupLayerData;
        }

        protected override void SetupEvent()
        {
        }

        protected override PolymorphicLayerData GetDerivedLayerData(PolymorphicLayerData ld)
        {
            // 子レイヤの情報をlayerData.childrenLayerDataJsonに登録する
            groupLayerData = (GroupLayerData)ld;
            // Replacing the list prevents repeated calls from appending duplicate child entries.
            groupLayerData.childrenLayerDataJson = new();
            foreach (var childLayer in currentChildrenLayer)
                if (childLayer != null)
                {
                    var childLayerData = JsonUtility.ToJson(childLayer.GetLayerData());
                    //jsonに変換した時の値を比較したいのでここでもJsonをやりなおす
                    groupLayerData.childrenLayerDataJson.Add(childLayerData);
                }

            ld = groupLayerData;
            return ld;
        }


        protected override void ApplyDerivedLiveData(PolymorphicLayerData data, string rawJson)
        {
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        private void UpdateHierarchyInCanvas()
        {
            // The old images are reverted before Clear, because clearing first would lose the only
            // references to them.
            foreach (var childOutputRawImage in childOutputRawImages) childOutputRawImage.RevertRawImage();
            Debug.Log("UpdateHierarchyInCanvas");
            childOutputRawImages.Clear();
            foreach (var childLayer in currentChildrenLayer)
            {
                var layerOutputRawImage = childLayer.LayerOutputRawImage;
                childOutputRawImages.Add(layerOutputRawImage);
                var rawImage = layerOutputRawImage.GetRawImage();
                // Passing false keeps local rather than world placement; the zero offsets then
                // make the rect's edges sit exactly on its anchors.
                rawImage.transform.SetParent(rawImageParent, false);
                rawImage.rectTransform.offsetMin = Vector2.zero;
                rawImage.rectTransform.offsetMax = Vector2.zero;
            }

            // The axis rect is sized to the current resolution, e.g. 1920×1080 gives a sizeDelta
            // of (1920, 1080).
            transformAxis.sizeDelta = new Vector2(currentResolutionX.Value, currentResolutionY.Value);
        }

        protected override void ResizeCanvas()
        {
            base.ResizeCanvas();
            transformAxis.sizeDelta = new Vector2(currentResolutionX.Value, currentResolutionY.Value);
        }

        public override bool TryGetChildren(out List<LayerAbstract> layerAbstracts)
        {
            // The live list is returned, not a copy, so changes by the caller skip the parent
            // links and the hierarchy rebuild.
            layerAbstracts = currentChildrenLayer;
            return true;
        }

        public override bool TryAddChild(LayerAbstract layerAbstract)
        {
            currentChildrenLayer.Add(layerAbstract);
            // The parent is set again on every child, not only the added one.
            foreach (var child in currentChildrenLayer)
                child.SetParent(this);
            UpdateHierarchyInCanvas();
            return true;
        }

        public override bool TryRemoveChild(LayerAbstract layerAbstract)
        {
            // If the layer is not in the list, Remove does nothing, but UnsetParent still runs and
            // true is still returned.
            currentChildrenLayer.Remove(layerAbstract);
            layerAbstract.UnsetParent();
            UpdateHierarchyInCanvas();
            return true;
        }

        public override bool TryInsertChild(int index, LayerAbstract layerAbstract)
        {
            // List.Insert accepts 0 through Count; with 3 children, index 3 appends, and index 4
            // throws ArgumentOutOfRangeException.
            currentChildrenLayer.Insert(index, layerAbstract);
            foreach (var child in currentChildrenLayer)
                child.SetParent(this);
            UpdateHierarchyInCanvas();
            return true;
        }

        public override bool TryRenderContent(PolymorphicContentData contentData)
        {
            // A group shows only its children's outputs, so it refuses to render content itself.
            return false;
        }

        public override bool TryStopRenderContent()
        {
            return false;
        }

        public override GameObject GetGameObject()
        {
            return gameObject;
        }
    }
}
