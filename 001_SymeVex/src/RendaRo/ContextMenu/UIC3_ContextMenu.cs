/*
 * Collects the context-item components on this object's direct children during Awake and asks each
 * one to refresh itself when the selection may have changed. This happens once at Start and again
 * on every pointer-up event raised by the parent manager. The optional parameter lets the refresh
 * method double as that event's callback.
 */
using System.Collections.Generic;
using RendaRo.Extension;
using UnityEngine;

namespace RendaRo.ContextMenu
{
    public class UIC3_ContextMenu : MonoBehaviour
    {
        private UIC3_Manager _uicManager;
        private List<I_UIC3_ContextItem> contextItemList;
        private void Awake()
        {
            _uicManager = GetComponentInParent<UIC3_Manager>();
            contextItemList = new List<I_UIC3_ContextItem>();
            // Iterating the transform visits direct children only, so deeper descendants are never
            // collected.
            foreach (Transform child in transform)
            {
                var item = child.GetComponent<I_UIC3_ContextItem>();
                if (item != null)
                {
                    contextItemList.Add(item);
                }
            }
        }

        // Start is called before the first frame update
        void Start()
        {
            UpdateContextMenu();

            // If no manager exists among the parents, the null-conditional skips the subscription
            // and the menu only refreshes at Start.
            _uicManager?.UICEvents.StartListening(UIC3EventTypes.OnPointerUp, UpdateContextMenu);
        }

        public void UpdateContextMenu(I_UIC3_Object uicObject=null)
        {
            if (contextItemList != null)
            {
                foreach (var contextItem in contextItemList)
                {
                    contextItem.OnChangeSelection();
                }
            }
        }
    }
}
