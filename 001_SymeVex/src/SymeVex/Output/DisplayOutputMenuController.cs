/*
 * Adds per-screen display choices to the menu bar's Output menu. Update runs setup once and then
 * disables itself. It waits up to GraceFrames frames for the menu to appear, subscribes to display
 * and output changes from DisplayOutputManager and to data changes from SynapseMapperManager, and
 * builds the items. Rebuild removes every item it added earlier and adds a section per screen: a
 * "None" item plus one item per display, with the current choice prefixed by ActivePrefix.
 * OnDestroy undoes the subscriptions.
 */
using System;
using System.Collections.Generic;
using SymeVex.Mapper;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.Output
{
    public sealed class DisplayOutputMenuController : MonoBehaviour
    {
        /// <summary>
        /// Marks the selected entry, for example "● Screen1: None" when that screen outputs
        /// nowhere.
        /// </summary>
        private const string ActivePrefix = "● ";
        /// <summary>
        /// About 300 frames of waiting for the Output menu before giving up.
        /// </summary>
        private const int GraceFrames = 300;

        [SerializeField] private MenuBarController menuBarController;

        private MenuBar.Menu outputMenu;
        private DisplayOutputManager manager;
        private IDisposable screensSubscription;
        private int framesWaited;
        private readonly List<VisualElement> dynamicElements = new();
        private string lastScreensSignature;

        /// <summary>
        /// Update is used as a retrying start: it returns early each frame until the menu exists,
        /// then disables itself so the wiring happens only once.
        /// </summary>
        private void Update()
        {
            if (menuBarController == null)
            {
                Debug.LogError("[DisplayOutput] MenuBarControllerが未配線のためOutputメニューへ項目を注入できません");
                enabled = false;
                return;
            }
            outputMenu = menuBarController.GetOutputMenu();
            if (outputMenu == null)
            {
                if (++framesWaited >= GraceFrames)
                {
                    Debug.LogWarning("[DisplayOutput] Outputメニューが見つからないため項目の注入をやめます");
                    enabled = false;
                }
                return;
            }

            manager = DisplayOutputManager.instance;
            if (manager != null)
            {
                manager.DisplaysChanged += Rebuild;
                manager.OutputStateChanged += Rebuild;
            }
            var mapper = SynapseMapperManager.instance;
            if (mapper != null)
            {
                // Mapper data changes fire for edits unrelated to screens, so a rebuild happens
                // only when the screen list's signature differs from the last one built.
                screensSubscription = mapper.OnDataChanged.Subscribe(_ =>
                {
                    if (ScreensSignature() == lastScreensSignature) return;
                    Rebuild();
                });
            }
            Rebuild();
            enabled = false;
        }

        /// <summary>
        /// Concatenates guid=name| for each screen in order, for example "a=Main|b=Side|". Adding,
        /// removing, reordering or renaming a screen changes it. Without a mapper the result is the
        /// empty string.
        /// </summary>
        private static string ScreensSignature()
        {
            var mapper = SynapseMapperManager.instance;
            if (mapper == null) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var transferScreen in mapper.Screens) sb.Append(transferScreen.guid).Append('=').Append(transferScreen.screenName).Append('|');
            return sb.ToString();
        }

        private void OnDestroy()
        {
            if (manager != null)
            {
                manager.DisplaysChanged -= Rebuild;
                manager.OutputStateChanged -= Rebuild;
            }
            screensSubscription?.Dispose();
            screensSubscription = null;
        }

        private void Rebuild()
        {
            // The signature is taken before the manager check so the data-change filter stays
            // current even when nothing is added.
            lastScreensSignature = ScreensSignature();
            foreach (var element in dynamicElements) element.RemoveFromHierarchy();
            dynamicElements.Clear();
            if (manager == null) return;

            var mapper = SynapseMapperManager.instance;
            if (mapper == null)
            {
                // Without a mapper, one fixed "Master" section is shown under a fixed guid.
                AddScreenSection("Master", "__screen_master__");
                return;
            }
            foreach (var transferScreen in mapper.Screens)
                AddScreenSection(transferScreen.screenName, transferScreen.guid);
        }

        private void AddScreenSection(string label, string screenGuid)
        {
            dynamicElements.Add(outputMenu.AddSeparatorWithReturn());
            var active = manager.IsActive(screenGuid);
            var activeId = manager.ActiveDisplayId(screenGuid);

            // The "None" entry gets the mark when the screen is not active.
            var noneMark = active ? "" : ActivePrefix;
            dynamicElements.Add(outputMenu.AddItemWithReturn(
                noneMark + label + ": None",
                (() => manager.Deactivate(screenGuid))));

            foreach (var display in manager.Displays)
            {
                var captured = display;
                // A display is marked only when the screen is active and its active display id
                // matches, so at most one item in a section is marked.
                var mark = active && activeId == display.id ? ActivePrefix : "";
                dynamicElements.Add(outputMenu.AddItemWithReturn(
                    mark + label + ": " + display.Label,
                    (() => manager.Activate(screenGuid, captured.id))));
            }
        }
    }
}
