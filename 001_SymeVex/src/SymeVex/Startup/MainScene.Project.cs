using System;
using System.Collections.Generic;
using SymeVex.Command;
using SymeVex.Content;
using SymeVex.Mapper;
using SymeVex.ModularSystemV2;
using SymeVex.Serialize;
using SymeVex.UIToolkit;
using SymeVex.Utility;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace SymeVex.Startup
{
    public static partial class MainScene
    {
        /// <summary>The template the scene held for a start without template files: no layers, the tempo window where
        /// it opens.</summary>
        const string EmbeddedTemplate = "{\"layerStructureInfomation\":{\"layerDataJsonList\":[]},\"globalTempoWindowInfomation\":" +
            "{\"bpm\":128,\"beatsPerBar\":4,\"windowData\":{\"title\":\"Global Tempo\",\"position\":{\"x\":100,\"y\":100},\"size\":{\"x\":340,\"y\":190}}}}";

        /// <summary>Project save/load wired to the objects the other parts created, autosave, the menu bar's items,
        /// then the startup driver, which loads the first project.</summary>
        static partial void BuildProject()
        {
            var project = Inactive("Project");
            var saveLayers = WireFound(project.AddComponent<SaveLayerStructure>(), "layerStructureManager");
            var loadLayers = WireFound(project.AddComponent<LoadLayerStructure>(), "layerFactory");
            var save = WireFound(Wire(project.AddComponent<SaveProject>(),
                    ("projectInformation", new ProjectInformation()), ("saveLayerStructure", saveLayers)),
                "globalSettingView", "edgeManager", "contentsBrowserManager", "masterOutput", "globalTempo", "globalTempoView",
                "oscManager", "previewViewUIToolkit", "dmxWindow", "layerHierarchyViewManager", "oscMonitorViewManager");
            var load = WireFound(Wire(project.AddComponent<LoadProject>(), ("loadLayerStructure", loadLayers)),
                "globalSettingView", "edgeManager", "cntrolPanelManager", "masterOutput", "contentsBrowserManager",
                "contentsBrowserFactory", "globalTempo", "globalTempoView", "oscManager", "previewViewUIToolkit", "dmxWindow",
                "layerHierarchyViewManager", "oscMonitorViewManager", "layerStructureManager", "layerDeleter");
            Wire(project.AddComponent<AutoSaveManager>(), ("saveProject", save));
            var newProject = Wire(project.AddComponent<CreateNewProject>(), ("loadProject", load));
            WireFound(Object.FindFirstObjectByType<GlobalSettingPresenterUIToolkit>(FindObjectsInactive.Include), "masterOutput");

            var menuBar = Object.FindFirstObjectByType<MenuBarController>(FindObjectsInactive.Include);
            Wire(menuBar, ("menus", new[]
            {
                Menu("File", ("New Project", newProject.CreateNewProjectFromButton), ("Open Project...", load.LoadProjectFromButton),
                    ("Save Project...", save.SaveProjectFromButton), ("Save Project Without Nodes...", save.SaveWithOutNodeProjectFromButton),
                    (null, null), ("Export Package...", save.ExportPackageFromButton),
                    (null, null), ("Settings...", On<GlobalSettingViewUIToolkit>(v => v.Show))),
                Menu("Layer", ("New Layer", On<LayerFactoryCommandHandler>(h => h.CreateNewLayer)),
                    ("New Group Layer", On<LayerFactoryCommandHandler>(h => h.CreateNewGroupLayer))),
                Menu("Window", ("Media Browser", On<ContentsBrowserFactory>(f => f.CreateContentBrowserFromButton)),
                    ("Control Panel", On<ControlPanelManager>(m => m.Create)), ("Widget Panel", On<WidgetPanelManager>(m => m.Create)),
                    ("MIDI Assign Mode", On<MidiMappingManager>(m => m.ToggleAssignMode)),
                    ("Mapper", On<SynapseMapperWindow>(w => w.Open)), (null, null), ("Close All Windows", UIManager.instance.CloseAllWindows)),
                Menu("Apps"),
                Menu("Output"),
                Menu("Template"),
                Menu("Help", ("License...", On<LicenseDialogManager>(m => () => m.ShowLicenseStatus())),
                    ("Log Out", On<LicenseDialogManager>(m => () => m.Logout())),
                    ("Notifications", On<NotificationManager>(m => m.OnNotificationButtonClicked)),
                    ("Terms of Use", On<TermsDialog>(d => d.Show)),
                    ("Check for Updates", On<BuildVersionChecker>(c => c.CheckVersionFromButton))),
            }));

            // The free version's limits (4 layers, 2 group layers) are in force while the licence is Demo.
            var demo = WireFound(project.AddComponent<DemoVersionManager>(), "layerStructureManager", "layerDeleter");
            var license = License.LicenseManager.Instance;
            demo.enabled = license.IsDemo;
            license.OnLicenseChanged += _ => demo.enabled = license.IsDemo;

            Wire(project.AddComponent<CreateTemplate>(), ("loadProject", load), ("menuBarController", menuBar),
                ("cacheUtility", Found<MediaBrowserCacheUtility>()), ("layerStructureManager", Found<Layer.LayerStructureManager>()),
                ("fourLayerTemplateJSON", EmbeddedTemplate));
            project.SetActive(true);
        }

        static T Found<T>() where T : Object => Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);

        /// <summary>The handler of the scene's object of type T, or null when the scene holds none.</summary>
        static UnityAction On<T>(Func<T, UnityAction> handler) where T : Object => Found<T>() is T found ? handler(found) : null;

        /// <summary>A menu of the menu bar; an item whose handler's object is not in the scene is left out, a null name
        /// is a separator.</summary>
        static MenuData Menu(string title, params (string name, UnityAction handler)[] items)
        {
            var list = new List<MenuItem>();
            foreach (var (name, handler) in items)
            {
                if (name != null && handler == null) continue;
                var onClicked = new UnityEvent();
                if (handler != null) onClicked.AddListener(handler);
                list.Add(new MenuItem { itemName = name, onClicked = onClicked });
            }
            return new MenuData { menuTitle = title, items = list.ToArray() };
        }

        /// <summary>Sets the named serialized fields to the scene's object of each field's type, as the scene file
        /// referenced them; a field whose object is not in the scene stays unset.</summary>
        static T WireFound<T>(T component, params string[] fields) where T : Component
        {
            foreach (var field in fields)
            {
                var info = SerializedField(component, field);
                var found = Object.FindFirstObjectByType(info.FieldType, FindObjectsInactive.Include);
                if (found != null) info.SetValue(component, found);
            }
            return component;
        }
    }
}
