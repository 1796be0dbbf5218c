/*
 * Shows one window listing the Spout senders currently visible, with one thumbnail button per
 * sender, plus a dropdown that picks a target layer exposed through TargetLayer. Init wires the
 * reload, dropdown and delete controls and fills both lists. Update polls the sender names every
 * frame and rebuilds the buttons through Reload and ShowContents when they change. Dropdown option
 * 0 is None and option n is dropdownLayers[n - 1]. UpdateLayerList refreshes that list and
 * reselects the previous target by GUID. Delete unregisters the window from its manager before
 * destroying it.
 */
using Cysharp.Threading.Tasks;
using Klak.Spout;
using SymeVex.Layer;
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SymeVex.Content
{
    public class SpoutBrowser : MonoBehaviour, IPointerEnterHandler
    {
        [SerializeField]
        private GameObject spoutThumButtonPrefab;
        [SerializeField]
        private Transform spoutThumButtonParent;

        [Space]
        [SerializeField]
        private UnityEngine.UI.Button reloadButton;
        [SerializeField]
        private TMPro.TMP_Dropdown targetLayerDropdown;
        [SerializeField]
        private UnityEngine.UI.Button deleteButton;

        [Header("Window")]
        [SerializeField]
        private RectTransform windowRect;

        /// <summary>
        /// Holds every instantiated button so Reload can destroy them before rebuilding.
        /// </summary>
        [SerializeField]
        private List<GameObject> buttonObjects = new List<GameObject>();

        private List<Layer.Layer> dropdownLayers = new List<Layer.Layer>();
        private LayerAbstract targetLayer;

        private List<IDisposable> disposables = new List<IDisposable>();
        private ILayerList layerList;
        private SpoutBrowserManager spoutBrowserManager;

        public RectTransform WindowRect => windowRect;
        public List<Layer.Layer> DropdownLayers => dropdownLayers;
        public LayerAbstract TargetLayer => targetLayer;

        List<string> previousSourceNames = new List<string>();
        List<string> currentSourceNames = new List<string>();

        private void Start()
        {
            // Both lists start equal, so the first Update does not trigger a rebuild.
            previousSourceNames = SpoutManager.GetSourceNames().ToList();
            currentSourceNames = SpoutManager.GetSourceNames().ToList();
        }

        // 送信元の名前が変わったときだけボタンを作り直す
        void Update()
        {
            currentSourceNames = SpoutManager.GetSourceNames().ToList();
            // SequenceEqual is order-sensitive, so the same names in a new order also trigger
            // Reload.
            if (!currentSourceNames.SequenceEqual(previousSourceNames))
                Reload();
            previousSourceNames = SpoutManager.GetSourceNames().ToList();
        }
        
        /// <summary>
        /// Only layers that are Layer.Layer are listed; other LayerAbstract kinds are left out of
        /// the dropdown.
        /// </summary>
        private void UpdateLayerList()
        {
            dropdownLayers.Clear();
            foreach (var layer in layerList.GetLayerList())
            {
                if (layer is Layer.Layer lr)
                {
                    dropdownLayers.Add(lr);
                }
            }
            UpdateDropdown();
        }

        private void UpdateDropdown()
        {
            var lastIndex = 0;
            if (targetLayer != null)
            {
                // If the target layer is not found, GetLastIndex returns the count; the index then
                // falls back to "None".
                lastIndex = GetLastIndex(targetLayer.GetGUID());
                // Example: a target at dropdownLayers[2] gives index 2 and dropdown value 3.
                lastIndex = lastIndex < dropdownLayers.Count ? lastIndex + 1 : 0;
            }

            targetLayerDropdown.options.Clear();
            targetLayerDropdown.options.Add(new TMPro.TMP_Dropdown.OptionData { text = "None" });
            foreach (var layer in dropdownLayers)
            {
                targetLayerDropdown.options.Add(new TMPro.TMP_Dropdown.OptionData { text = layer.CurrentLayerName });
            }
            targetLayerDropdown.RefreshShownValue();

            targetLayerDropdown.value = lastIndex;
            try
            {
                // Called directly so targetLayer follows lastIndex even when the dropdown value
                // did not change.
                OnDropdownChange(lastIndex);
            }
            catch
            {
                
            }
        }

        private void OnDropdownChange(int value)
        {
            // Option 0 is None and clears the target.
            if (value == 0)
            {
                targetLayer = null;
                return;
            }

            // Option 0 is "None", so option n maps to dropdownLayers[n - 1].
            var layer = dropdownLayers[value - 1];
            targetLayer = layer;
        }

        /// <summary>
        /// Linear search by CurrentGuid; returns dropdownLayers.Count when no layer matches.
        /// </summary>
        private int GetLastIndex(string lastGuid)
        {
            var index = 0;
            foreach (var layer in dropdownLayers)
            {
                if (layer.CurrentGuid == lastGuid)
                {
                    return index;
                }

                index++;
            }
            return index;
        }

        private void Reload()
        {
            // Every button is destroyed and the list cleared before ShowContents adds new ones.
            for (var i = buttonObjects.Count - 1; i >= 0; i--)
            {
                var index = i;
                Destroy(buttonObjects[index]);
            }
            buttonObjects.Clear();
            ShowContents().Forget();
        }

        /// <summary>
        /// Each button gets an ExternalVideoContent named "Spout:" plus the sender name, with type
        /// Spout, and a link to this window. Example: with 12 senders it yields one frame after the
        /// 5th and the 10th button.
        /// </summary>
        private async UniTask ShowContents()
        {
            // Disposes every entry of disposables before the rebuild.
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }

            var count = 0;
            foreach (var name in SpoutManager.GetSourceNames())
            {
                // 自分自身のみないように
                if (name == "SymeVexMain") continue;
                var button = Instantiate(spoutThumButtonPrefab, spoutThumButtonParent);
                buttonObjects.Add(button);
                var spoutThumButton = button.GetComponent<SpoutThumButton>();
                
                string guid = "Spout:" + name;
                var externalVideoContent = new ExternalVideoContent();
                externalVideoContent.uniqueName = guid;
                externalVideoContent.sourceName = name;
                externalVideoContent.contentType = ContentType.Spout;
                
                spoutThumButton.Init(externalVideoContent, this);
                count++;
                if (count % 5 == 0)
                {
                    await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                }
            }
        }

        /// <summary>
        /// Must run once after instantiation, as the factory does; layerList is set here and
        /// UpdateLayerList depends on it. AddTo(this) ends each subscription when this GameObject
        /// is destroyed.
        /// </summary>
        public void Init(ILayerList ll,SpoutBrowserManager sbm)
        {
            layerList = ll;
            spoutBrowserManager = sbm;
            //Reload button
            reloadButton.OnClickAsObservable().Subscribe(_ =>
            {
                Reload();
            }).AddTo(this);
            
            targetLayerDropdown.onValueChanged.AsObservable().Subscribe(value =>
            {
                OnDropdownChange(value);
            }).AddTo(this);

            // The dropdown starts at None before the layer list is filled.
            targetLayerDropdown.value = 0;
            UpdateLayerList();
            
            deleteButton.OnClickAsObservable().Subscribe(_ =>
            {
                Delete();
            }).AddTo(this);

            // Started without awaiting, so the buttons appear over the following frames.
            ShowContents();
        }

        public void Delete()
        {
            // Unregisters first, so the manager no longer lists a destroyed window.
            spoutBrowserManager.Remove(this);
            Destroy(gameObject);
        }

        public void SetWindowPosition(Vector3 pos)
        {
            windowRect.localPosition = pos;
        }
        public void SetWindowSize(Vector2 size)
        {
            windowRect.sizeDelta = size;
        }

        /// <summary>
        /// Refreshes the layer list, then selects the option for the matching GUID, plus one for
        /// None; onValueChanged then sets targetLayer. With no match the selection stays as it was,
        /// and with duplicate GUIDs the last match wins.
        /// </summary>
        public async void SetTargetLayer(string guid)
        {
            //walk-around
            UpdateLayerList();
            var current = 0;
            foreach (var layer in dropdownLayers)
            {
                if (layer.CurrentGuid == guid)
                {
                    //+1 because of None value
                    targetLayerDropdown.value = current + 1;
                }
                current++;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Refreshes the layers whenever the pointer enters, so the dropdown reflects layers
            // added or renamed elsewhere.
            UpdateLayerList();
        }
    }
}
