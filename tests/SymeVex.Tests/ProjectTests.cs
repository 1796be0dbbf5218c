using System.IO;
using System.Linq;
using Crosstales.FB;
using SymeVex.Layer;
using SymeVex.ModularSystemV2;
using SymeVex.Serialize;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

namespace SymeVex.Tests
{
    public class ProjectTests : OwnConfigFolder
    {
        static LayerStructureManager Layers => Object.FindFirstObjectByType<LayerStructureManager>();
        static GlobalTempo Tempo => Object.FindFirstObjectByType<GlobalTempo>();
        static VisualElement MapperWindow => UIManager.instance.Windows["synapse-mapper"];

        /// <summary>The first start opens the template (four layers); a project with changed layers, a node,
        /// settings and the mapper window open is saved from the File menu, a new project clears it, and opening the
        /// file brings it back the same.</summary>
        [Fact]
        public void ProjectSavesToSynapseAndLoadsBackTheSame()
        {
            StartInDemo();
            Harness.Until(() => Layers.LayerTree.Count == 4);
            Layers.LayerTree[1].SetOpacity(0.5f);
            Tempo.bpm.Value = 140f;
            ModuleFactory.instance.CreateModule<FloatModule>();
            Object.FindFirstObjectByType<MasterOutput>().SetMasterResolution(1280, 720);
            ChooseMenu("Window", "Mapper");
            Harness.Frames(2);
            string saved = Path.Combine(Folder, "show.synapse");

            FileBrowser.NextAnswers.Enqueue(saved);
            ChooseMenu("File", "Save Project...");
            Harness.Until(() => File.Exists(saved));
            Assert.Equal(saved, StartupConfig.LastOpenedPath);
            string before = Object.FindFirstObjectByType<SaveProject>().BuildProjectJson(true);

            ChooseMenu("File", "New Project");
            Answer(Localization.Loc.T("Yes"));
            Harness.Until(() => Layers.LayerTree.Count == 0);
            Assert.Empty(Object.FindObjectsByType<FloatModule>(FindObjectsSortMode.None));
            Assert.False(Shown(MapperWindow));

            FileBrowser.NextAnswers.Enqueue(saved);
            ChooseMenu("File", "Open Project...");
            Harness.Until(() => Layers.LayerTree.Count == 4 && Object.FindObjectsByType<FloatModule>(FindObjectsSortMode.None).Length == 1);
            Harness.Frames(10);
            Assert.Equal(0.5f, Layers.LayerTree[1].GetOpacity().Value);
            Assert.Equal(140f, Tempo.bpm.Value);
            Assert.True(Shown(MapperWindow));
            Assert.Equal(before, Object.FindFirstObjectByType<SaveProject>().BuildProjectJson(true));
        }
    
        /// <summary>The startup mode chosen in the settings decides the first project: "Last opened project" reopens
        /// the file saved last; the template menu is built and autosave is armed once the start is done.</summary>
        [Fact]
        public void StartupModeReopensTheLastProjectWithTemplatesAndAutosaveArmed()
        {
            StartInDemo();
            Assert.Contains(Localization.Loc.T("Template"), ModeChoices());
            Layers.LayerTree[0].GetLayerName().Value = "Renamed";
            ChooseMenu("Template", "Four Layers");
            Answer(Localization.Loc.T("Yes"));
            Harness.Until(() => Layers.LayerTree.Count == 4 && Layers.LayerTree[0].GetLayerName().Value == "Layer 1" && !Shown(Root.Q("LoadingOverlay")));
            Tempo.bpm.Value = 150f;
            Layers.LayerTree[0].GetLayerName().Value = "Reopened";
            string saved = Path.Combine(Folder, "last.synapse");
            FileBrowser.NextAnswers.Enqueue(saved);
            ChooseMenu("File", "Save Project...");
            Harness.Until(() => File.Exists(saved));
            StartupModeDropdown().index = 0;
            Assert.Equal(StartupMode.LastOpened, StartupConfig.Mode);

            StartInDemo();
            Harness.Until(() => AutoSaveManager.Armed && Layers.LayerTree.Count == 4);
            Assert.Equal("Reopened", Layers.LayerTree[0].GetLayerName().Value);
            Assert.Equal(150f, Tempo.bpm.Value);
        }

        /// <summary>Autosave writes a new generation each time and keeps only the newest few; after a start that
        /// was not ended, the next start offers the newest one back, after a quit it does not.</summary>
        [Fact]
        public void AutosaveWritesAndPrunesAndTheNextStartOffersItBack()
        {
            SystemSettings.Values.autoSaveMaxGenerations = 2;
            StartupConfig.Mode = StartupMode.AutosaveLatest;
            StartInDemo();
            var autosave = Object.FindFirstObjectByType<AutoSaveManager>();
            for (int i = 0; i < 3; i++)
            {
                Tempo.bpm.Value = 100f + i;
                autosave.PerformAutosave();
                System.Threading.Thread.Sleep(20);
            }
            var files = StartupConfig.GetAutosavePathsNewestFirst();
            Assert.Equal(2, files.Length);
            Assert.Contains("\"bpm\":102.0", File.ReadAllText(files[0]));

            StartInDemo(untilProjectLoaded: false);
            Answer(Localization.Loc.T("Restore from autosave"));
            Harness.Until(() => Tempo.bpm.Value == 102f && AutoSaveManager.Armed);

            // closing the window and answering Yes ends the session: the next start asks nothing
            Player.RequestClose();
            Harness.Until(() => DialogText() == "Exit from the application");
            Answer(Localization.Loc.T("Yes"));
            Harness.Until(() => Player.ExitCode == 0);
            StartInDemo();
            Assert.Null(DialogText());
        }

        /// <summary>A project file that is not a project is reported in a dialog, whether opened from the menu or
        /// at the start, and the program goes on.</summary>
        [Fact]
        public void CorruptProjectFileIsReportedNotACrash()
        {
            string corrupt = Path.Combine(Folder, "broken.synapse");
            File.WriteAllText(corrupt, "{\"layerStructureInfomation\": [1, 2");
            StartInDemo();
            Harness.Until(() => Layers.LayerTree.Count == 4);
            FileBrowser.NextAnswers.Enqueue(corrupt);
            ChooseMenu("File", "Open Project...");
            Harness.Until(() => DialogText() == Localization.Loc.T("Could not open file:\n{0}", corrupt));
            Answer(Localization.Loc.T("OK"));
            Assert.Equal(4, Layers.LayerTree.Count);

            StartupConfig.Mode = StartupMode.SpecificFile;
            StartupConfig.PinnedPath = corrupt;
            StartInDemo(untilProjectLoaded: false);
            Harness.Until(() => DialogText()?.StartsWith(Localization.Loc.T("Could not open the startup project. The file may be corrupted.")) == true);
            Answer(Localization.Loc.T("Safe start (template)"));
            Harness.Until(() => Layers.LayerTree.Count == 4);
            Assert.False(StartupConfig.TryGetCrashedPath(out _));
        }

        /// <summary>The project exports from the File menu as a .synapsepackage (the project and what it uses), and
        /// opening the package imports it into the library and loads its project.</summary>
        [Fact]
        public void PackageExportsAndImports()
        {
            StartInDemo();
            Layers.LayerTree[2].GetLayerName().Value = "Packed";
            string id = "show-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            string package = Path.Combine(Folder, id + ".synapsepackage");
            FileBrowser.NextAnswers.Enqueue(package);
            ChooseMenu("File", "Export Package...");
            Answer(Localization.Loc.T("Yes"));
            Harness.Until(() => DialogText() == Localization.Loc.T("Package exported:\n{0}", package));
            Answer(Localization.Loc.T("OK"));
            Assert.Contains(id + ".synapse", ZipEntries(package));

            ChooseMenu("File", "New Project");
            Answer(Localization.Loc.T("Yes"));
            Harness.Until(() => Layers.LayerTree.Count == 0);
            FileBrowser.NextAnswers.Enqueue(package);
            ChooseMenu("File", "Open Project...");
            Answer(Localization.Loc.T("Yes"));
            Harness.Until(() => Layers.LayerTree.Count == 4 && !Shown(Root.Q("LoadingOverlay")));
            Assert.Equal("Packed", Layers.LayerTree[2].GetLayerName().Value);
            Assert.True(Content.SynapsePackageLibrary.TryGet(id, out var imported));
            Assert.Equal(imported.EntryPath, StartupConfig.LastOpenedPath);
            Directory.Delete(Path.GetDirectoryName(imported.EntryPath), true);
        }

        static string[] ZipEntries(string path)
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            return zip.Entries.Select(e => e.FullName).ToArray();
        }

        static DropdownField StartupModeDropdown() =>
            Root.Query<DropdownField>().ToList().Single(d => d.choices.Contains(Localization.Loc.T("Latest autosave")));

        static System.Collections.Generic.List<string> ModeChoices() => StartupModeDropdown().choices;
    }
}
