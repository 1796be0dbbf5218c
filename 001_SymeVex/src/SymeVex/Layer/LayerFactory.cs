/*
 * Builds layer and group-layer objects from two prefabs under one parent transform, initialises
 * each with the resolution last pushed in through ResolutionX and ResolutionY, and registers it
 * with the structure manager. CreateNewLayer and CreateNewGroupLayer make fresh data with a new
 * GUID and a serial-numbered name, register the object and then ask LayerHistory to commit.
 * CreateLayer and CreateGroupLayer rebuild objects from saved data and link each one to its parent
 * by parentGUID. The Shallow variants only instantiate and initialise, and leave registration to
 * the caller. Group rebuilding recurses through the children's JSON before it attaches the group
 * to its own parent.
 */
using UnityEngine;


namespace SymeVex.Layer
{
    public class LayerFactory : MonoBehaviour
    {
        [SerializeField] private GameObject layerPrefab;
        [SerializeField] private GameObject groupLayerPrefab;
        [SerializeField] private Transform layersParent;
        [SerializeField] private LayerStructureManager layerStructureManager;
        [SerializeField] private SymeVex.UIToolkit.LayerHierarchyViewManager layerHierarchyViewManager;

        /// <summary>
        /// Width passed to every Init call. It is 0 until something assigns ResolutionX;
        /// MasterOutput.UpdateResolution does this.
        /// </summary>
        private int resolutionX;

        private int resolutionY;

        /// <summary>
        /// Only the CreateNew methods increment these counters, and loading from data leaves them
        /// unchanged. The first new layer is therefore Layer_0, the next Layer_1, and so on.
        /// </summary>
        private int layerSerial;
        private int groupLayerSerial;

        private void Awake()
        {
            // Prefab の mixShaders を共有リストへ注入する
            if (layerPrefab != null)
            {
                // Passing true makes the search include inactive children. SeedFromPrefab ignores
                // a null result and keeps the first non-empty list it receives.
                LayerOutputRawImage.SeedFromPrefab(layerPrefab.GetComponentInChildren<LayerOutputRawImage>(true));
            }
        }

        /// <summary>
        /// Write-only. The stored value is read only when a later Create call runs Init, so setting
        /// it does not resize layers that already exist.
        /// </summary>
        public int ResolutionX
        {
            set { resolutionX = value; }
        }

        public int ResolutionY
        {
            set { resolutionY = value; }
        }

        /// <summary>
        /// Returns the data record, not the component. A new layer starts at opacity 0 with Add
        /// blending and the prefab's RectTransform size as its window size. Its GUID uses format
        /// "N", which gives 32 hex digits with no hyphens.
        /// </summary>
        public Layer.LayerData CreateNewLayer()
        {
            var layer = Instantiate(layerPrefab, Vector3.zero, Quaternion.identity, layersParent).GetComponent<Layer>();

            var newLayerData = new Layer.LayerData()
                               {
                                   layerName = "Layer_" + layerSerial,
                                   guid = System.Guid.NewGuid().ToString("N"),
                                   layerType = LayerType.Layer,
                                   windowPosition = new Vector3(500, 300, 0),
                                   windowSize = layerPrefab.GetComponent<RectTransform>().sizeDelta,
                                   blendMode = BlendMode.Add,
                                   opacity = 0.0f,
                                   canvasPos = Vector3.zero,
                                   canvasRot = Vector3.zero,
                                   canvasScale = Vector2.one,
                                   rectMaskPadding = Vector4.zero,
                                   rectMaskSoftness = Vector2Int.zero,
                               };
            newLayerData.SetFitMode(Layer.FitMode.Stretch);
            layer.midiMappings = new System.Collections.Generic.List<SymeVex.UIToolkit.MidiMapping>();
            layer.Init(newLayerData, resolutionX, resolutionY);

            // The layer is registered before the serial increment and the history commit, so
            // CommitNow runs after the layer is added.
            layerStructureManager.AddNewLayer(layer);

            ++layerSerial;

            // With no LayerHistory instance, the layer is still created and returned; only the
            // commit is skipped.
            LayerHistory.instance?.CommitNow();

            return newLayerData;
        }

        /// <summary>
        /// Rebuilds a layer from saved data without changing the serial or history. The layer must
        /// be registered before the parent lookup. The parent is found only if it was registered
        /// earlier, and when parentGUID matches nothing no link is made.
        /// </summary>
        public void CreateLayer(Layer.LayerData layerData)
        {
            var layer = Instantiate(layerPrefab, Vector3.zero, Quaternion.identity, layersParent).GetComponent<Layer>();

            layer.Init(layerData, resolutionX, resolutionY);

            layerStructureManager.AddNewLayer(layer);

            LayerAbstract parent = layerStructureManager.FindLayerFromID(layerData.parentGUID);

            if (parent != null)
            {
                layerStructureManager.TryAddChild(layer, parent);
            }
        }

        /// <summary>
        /// Only instantiates and initialises the layer. The structure manager is not told about it,
        /// so the caller must register it if it is to join the tree.
        /// </summary>
        public Layer CreateLayerShallow(Layer.LayerData layerData)
        {
            var layer = Instantiate(layerPrefab, Vector3.zero, Quaternion.identity, layersParent).GetComponent<Layer>();
            layer.Init(layerData, resolutionX, resolutionY);
            // AddNewLayer は呼ばない
            return layer;
        }

        public GroupLayer CreateGroupLayerShallow(GroupLayer.GroupLayerData groupLayerData)
        {
            var groupLayer = Instantiate(groupLayerPrefab, Vector3.zero, Quaternion.identity, layersParent).GetComponent<GroupLayer>();
            groupLayer.Init(groupLayerData, resolutionX, resolutionY);
            return groupLayer;
        }

        /// <summary>
        /// Chooses the type from the argument, not from the JSON. GroupLayer parses GroupLayerData,
        /// and every other LayerType value falls through to LayerData.
        /// </summary>
        public LayerAbstract CreateShallowFromSpec(LayerType type, string json)
        {
            if (type == LayerType.GroupLayer)
            {
                GroupLayer.GroupLayerData data = JsonUtility.FromJson<GroupLayer.GroupLayerData>(json);
                return CreateGroupLayerShallow(data);
            }

            Layer.LayerData layerData = JsonUtility.FromJson<Layer.LayerData>(json);
            return CreateLayerShallow(layerData);
        }

        /// <summary>
        /// Uses the same defaults as CreateNewLayer, but here the empty MIDI mapping list is placed
        /// on the data before Init, not on the component.
        /// </summary>
        public GroupLayer.GroupLayerData CreateNewGroupLayer()
        {
            var groupLayer = Instantiate(groupLayerPrefab, Vector3.zero, Quaternion.identity, layersParent).GetComponent<GroupLayer>();

            var newGroupLayerData = new GroupLayer.GroupLayerData()
                                    {
                                        layerName = "GroupLayer_" + groupLayerSerial,
                                        guid = System.Guid.NewGuid().ToString("N"),
                                        layerType = LayerType.GroupLayer,
                                        windowPosition = new Vector3(500, 300, 0),
                                        windowSize = groupLayerPrefab.GetComponent<RectTransform>().sizeDelta,
                                        blendMode = BlendMode.Add,
                                        opacity = 0.0f,
                                        canvasPos = Vector3.zero,
                                        canvasRot = Vector3.zero,
                                        canvasScale = Vector2.one,
                                        rectMaskPadding = Vector4.zero,
                                        rectMaskSoftness = Vector2Int.zero,
                                    };

            newGroupLayerData.midiMappings = new System.Collections.Generic.List<SymeVex.UIToolkit.MidiMapping>();
            groupLayer.Init(newGroupLayerData, resolutionX, resolutionY);

            layerStructureManager.AddNewLayer(groupLayer);

            ++groupLayerSerial;

            LayerHistory.instance?.CommitNow();

            return newGroupLayerData;
        }

        /// <summary>
        /// Order matters here. The group is registered first, then its children are created
        /// depth-first and each finds this group through its own parentGUID. Only after that is the
        /// group attached to its own parent.
        /// </summary>
        public void CreateGroupLayer(GroupLayer.GroupLayerData groupLayerData)
        {
            var groupLayer = Instantiate(groupLayerPrefab, Vector3.zero, Quaternion.identity, layersParent).GetComponent<GroupLayer>();

            groupLayer.Init(groupLayerData, resolutionX, resolutionY);

            //追加しないと親子関係を結べない
            layerStructureManager.AddNewLayer(groupLayer);

            // 生成してChildren追加
            // この子要素にも親GUIDが書き込まれてるためLayerManager側ではしなくてもいい
            if (groupLayerData.childrenLayerDataJson.Count > 0)
            {
                // Each entry is parsed twice: first as PolymorphicLayerData only to read
                // layerType, then as its concrete type. Entries of any other type are skipped.
                foreach (string childrenLayerDatum in groupLayerData.childrenLayerDataJson)
                {
                    PolymorphicLayerData cd = JsonUtility.FromJson<PolymorphicLayerData>(childrenLayerDatum);

                    if (cd.layerType == LayerType.Layer)
                    {
                        Layer.LayerData childLayerData = JsonUtility.FromJson<Layer.LayerData>(childrenLayerDatum);
                        CreateLayer(childLayerData);
                    }

                    if (cd.layerType == LayerType.GroupLayer)
                    {
                        GroupLayer.GroupLayerData childrenGroupLayerDatum = JsonUtility.FromJson<GroupLayer.GroupLayerData>(childrenLayerDatum);
                        // A nested group rebuilds all of its own children before this loop moves
                        // on, so recursion depth follows the nesting of the saved data.
                        CreateGroupLayer(childrenGroupLayerDatum);
                    }
                }
            }

            //親に追加
            LayerAbstract parent = layerStructureManager.FindLayerFromID(groupLayerData.parentGUID);

            // A group whose parentGUID matches no registered layer stays unlinked, just as in
            // CreateLayer.
            if (parent != null)
            {
                layerStructureManager.TryAddChild(groupLayer, parent);
            }
        }
    }
}
