using System;
using System.IO;
using System.Reflection;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace SymeVex.Startup
{
    /// <summary>
    /// The start: builds the main scene in code, as the scene asset did (its GameObjects, their components, the
    /// serialized references between them, the views), then hands over to the player loop. Command-line flags
    /// are read by the program's own [RuntimeInitializeOnLoadMethod] runners.
    /// </summary>
    public static partial class MainScene
    {
        public static int Main(string[] args)
        {
            Player.Boot();
            Build();
            Player.SceneLoaded();
            return Player.Run();
        }

        /// <summary>The scene's objects, in the order the scene held them; each part is activated when wired.
        /// Each area builds its own part (MainScene.{Area}.cs); a later part finds an earlier one's objects.</summary>
        public static void Build()
        {
            BuildNodeEditor();
            BuildSettingsAndControl();  // settings, licence, dialogs, menu bar, tempo, OSC, MIDI devices
            BuildMapping();             // MIDI/keyboard/OSC learn and mapping
            BuildLayersAndContent();    // layers, compositor, master output, content library, output, mapper
            BuildNodeValues();          // what the value, math, signal and text nodes need
            BuildNodeTextures();        // what the texture, FX, field, buffer and analysis nodes need
            BuildNodeSources();         // what the source, 3D, text, layer-control, group, script, DMX nodes need
            BuildApps();                // HTML apps, MCP server, semantic search
            BuildProject();             // project save/load, autosave, startup sequence (last: it drives the start)
        }

        static partial void BuildSettingsAndControl();
        static partial void BuildMapping();
        static partial void BuildLayersAndContent();
        static partial void BuildNodeValues();
        static partial void BuildNodeTextures();
        static partial void BuildNodeSources();
        static partial void BuildApps();
        static partial void BuildProject();

        public static UIDocument Document { get; private set; }

        static void BuildNodeEditor()
        {
            var ui = Inactive("UI");
            Document = ui.AddComponent<UIDocument>();
            Document.visualTreeAsset = View("MainScene");
            Wire(ui.AddComponent<UIManager>(), ("uiDocument", Document), ("windowAsset", View("Window")),
                ("windowStyleSheet", ScriptableObject.CreateInstance<StyleSheet>()));
            ui.SetActive(true);

            var editor = Inactive("NodeEditor");
            editor.AddComponent<NodeRegistry>();
            editor.AddComponent<SelectionManager>();
            var controlPanels = editor.AddComponent<ControlPanelManager>();
            var widgetPanels = editor.AddComponent<WidgetPanelManager>();
            var edgeManager = editor.AddComponent<EdgeManager>();
            Wire(edgeManager, ("uiDocument", Document), ("nodeStyleSheet", ScriptableObject.CreateInstance<StyleSheet>()),
                ("controlPanelManager", controlPanels), ("widgetPanelManager", widgetPanels));
            editor.SetActive(true);
            ReportWhenReady(edgeManager).Forget();
        }

        static async UniTaskVoid ReportWhenReady(EdgeManager edgeManager)
        {
            await edgeManager.WaitForStartupReady;
            Debug.Log($"[MainScene] Node editor ready; active project: {edgeManager.ProjectManager?.ActiveProject?.projectName}");
        }

        /// <summary>A new inactive GameObject: components added to it wait for activation, so their fields can be
        /// wired first, as a scene's are before Awake.</summary>
        static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>Sets a component's serialized fields by name, as the scene file did.</summary>
        static T Wire<T>(T component, params (string field, object value)[] fields) where T : Component
        {
            foreach (var (field, value) in fields)
                SerializedField(component, field).SetValue(component, value);
            return component;
        }

        /// <summary>A component's field by name, declared on its type or a base type.</summary>
        static FieldInfo SerializedField(Component component, string field)
        {
            FieldInfo info = null;
            for (var t = component.GetType(); info == null && t != null; t = t.BaseType)
                info = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return info ?? throw new MissingFieldException(component.GetType().Name, field);
        }

        /// <summary>A view shipped with the program (001_SymeVex/Assets/UIToolkit/{name}.uxml).</summary>
        static VisualTreeAsset View(string name) =>
            VisualTreeAsset.LoadFromFile(Path.Combine(Application.dataPath, "UIToolkit", name + ".uxml"));
    }
}
