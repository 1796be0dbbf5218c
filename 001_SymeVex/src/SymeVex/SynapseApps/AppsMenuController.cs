/*
 * Adds a dynamic Apps submenu to the in-app menu bar. A bootstrap method that runs after scene
 * load creates one persistent host object for this controller. The controller then polls each
 * frame until a MenuBarController and its Apps menu both exist, subscribes to runtime instance
 * changes and builds the items. Every rebuild first removes the items this controller added
 * earlier, then adds App Hub, one entry per project sorted by name ignoring case, and Open Apps
 * Folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.SynapseApps
{
    public sealed class AppsMenuController : MonoBehaviour
    {
        private const int MaxNameLength = 48;
        private const string RunningPrefix = "● ";
        /// <summary>
        /// Number of frames to wait, after the menu bar controller is found, before warning that
        /// the Apps menu is missing.
        /// </summary>
        private const int AppsMenuGraceFrames = 30;

        /// <summary>
        /// Static guard so that a repeated bootstrap call never creates a second host object.
        /// </summary>
        private static bool bootstrapped;
        private MenuBarController menuBarController;
        private MenuBar.Menu appsMenu;
        private SynapseAppRuntime runtime;
        private bool injected;
        private bool warnedNoAppsMenu;
        private int framesSinceControllerFound;
        /// <summary>
        /// Holds only the elements this controller added. Rebuild removes exactly these, so entries
        /// do not pile up and items from other sources stay untouched.
        /// </summary>
        private readonly List<VisualElement> dynamicElements = new List<VisualElement>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (bootstrapped)
                return;

            bootstrapped = true;
            var host = new GameObject("[SynapseAppsMenu]");
            // Keeping the host across scene loads lets a single controller serve every scene.
            DontDestroyOnLoad(host);
            host.AddComponent<AppsMenuController>();
        }

        private void Update()
        {
            if (injected)
                return;

            if (menuBarController == null)
            {
                menuBarController = FindFirstObjectByType<MenuBarController>();
                if (menuBarController == null)
                    return;

                // The grace counter restarts each time a controller is newly found, including a
                // new find after the previous one was destroyed.
                framesSinceControllerFound = 0;
            }

            appsMenu = menuBarController.GetAppsMenu();
            if (appsMenu == null)
            {
                framesSinceControllerFound++;
                // The warning is logged once. Polling still goes on every frame, so an Apps menu
                // that appears later is still picked up.
                if (framesSinceControllerFound >= AppsMenuGraceFrames && !warnedNoAppsMenu)
                {
                    warnedNoAppsMenu = true;
                    Debug.LogWarning("[AppsMenuController] No top-level \"Apps\" menu found in the menu bar's MenuData. Add an (empty) menu titled \"Apps\" to the MenuBarController's Menus array to enable the in-app Apps menu. Skipping.");
                }
                return;
            }

            runtime = SynapseAppRuntime.Ensure();
            // The handler is subscribed only once, because injected then stops all further work in
            // Update. OnDestroy removes the subscription.
            runtime.InstancesChanged += OnInstancesChanged;
            injected = true;
            Rebuild();
        }

        private void OnInstancesChanged() => Rebuild();

        private void OnDestroy()
        {
            if (runtime != null)
                runtime.InstancesChanged -= OnInstancesChanged;
        }

        private void Rebuild()
        {
            if (appsMenu == null || runtime == null)
                return;

            foreach (var element in dynamicElements)
                element?.RemoveFromHierarchy();
            dynamicElements.Clear();

            dynamicElements.Add(appsMenu.AddItemWithReturn("App Hub…", () => runtime.OpenAppHub()));
            dynamicElements.Add(appsMenu.AddSeparatorWithReturn());

            // Sorting is case-insensitive, so "alpha" comes before "Beta". ToList takes a snapshot
            // before the items and their closures are created.
            foreach (var project in runtime.Projects.Where(project => project != null).OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase).ToList())
            {
                // Each click closure needs its own copy of the loop variable.
                var captured = project;
                if (captured.MultiInstance)
                {
                    dynamicElements.Add(appsMenu.AddItemWithReturn(BuildLabel(captured.Name + " — New Slot", false), () => runtime.StartProjectAsync(captured).Forget()));
                    foreach (var instance in runtime.InstancesForApp(captured.Id))
                    {
                        var inst = instance;
                        // Slot 1 shows the plain name, while slot 2 of "Lights" reads "Lights
                        // (2)". Existing instances are always given the running prefix.
                        var slotLabel = BuildLabel(inst.Slot > 1 ? $"{captured.Name} ({inst.Slot})" : captured.Name, true);
                        dynamicElements.Add(appsMenu.AddItemWithReturn(slotLabel, () => inst.Window?.Show()));
                    }
                    continue;
                }

                // A single-instance project gets one item that starts it. The item carries the
                // running prefix while the project is Running or Reloading.
                var running = IsRunning(captured);
                var label = BuildLabel(captured.Name, running);
                dynamicElements.Add(appsMenu.AddItemWithReturn(label, () => runtime.StartProjectAsync(captured).Forget()));
            }

            dynamicElements.Add(appsMenu.AddSeparatorWithReturn());
            dynamicElements.Add(appsMenu.AddItemWithReturn("Open Apps Folder", () => Utility.OsFileBrowser.RevealFolder(AppLibrary.AppsFolder)));
        }

        private bool IsRunning(SynapseAppProject project)
        {
            var instance = runtime.GetInstance(project.Id);
            if (instance == null)
                return false;

            var state = instance.State.Value;
            return state == SynapseAppState.Running || state == SynapseAppState.Reloading;
        }

        private static string BuildLabel(string name, bool running)
        {
            var clampedName = string.IsNullOrEmpty(name) ? "(unnamed app)" : name;
            // A 60-character name is cut to its first 47 characters plus "…", which keeps the
            // label at the 48-character limit.
            if (clampedName.Length > MaxNameLength)
                clampedName = clampedName.Substring(0, MaxNameLength - 1) + "…";

            return running ? RunningPrefix + clampedName : clampedName;
        }
    }
}
