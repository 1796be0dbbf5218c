using System.IO;
using System.Linq;
using Crosstales.FB;
using SymeVex.Layer;
using SymeVex.ModularSystemV2;
using SymeVex.Serialize;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

namespace SymeVex.Tests
{
    public class ProjectTests : OwnConfigFolder
    {
        static LayerStructureManager Layers => Object.FindFirstObjectByType<LayerStructureManager>();
        static GlobalTempo Tempo => Object.FindFirstObjectByType<GlobalTempo>();

        /// <summary>The first start opens the template (four layers); a project with changed layers, a node and
        /// settings is saved from the File menu, a new project clears it, and opening the file brings it back the
        /// same.</summary>
        [Fact]
        public void ProjectSavesToSynapseAndLoadsBackTheSame()
        {
            StartInDemo();
            Harness.Until(() => Layers.LayerTree.Count == 4);
            Layers.LayerTree[1].SetOpacity(0.5f);
            Tempo.bpm.Value = 140f;
            ModuleFactory.instance.CreateModule<FloatModule>();
            Object.FindFirstObjectByType<MasterOutput>().SetMasterResolution(1280, 720);
            Harness.Frames(2);
            string saved = Path.Combine(Folder, "show.synapse");

            FileBrowser.NextAnswers.Enqueue(saved);
            ChooseMenu("File", "Save Project...");
            Harness.Until(() => File.Exists(saved));
            Assert.Equal(saved, StartupConfig.LastOpenedPath);
            string before = Object.FindFirstObjectByType<SaveProject>().BuildProjectJson(true);

            ChooseMenu("File", "New Project");
            Click(ButtonNamed(Localization.Loc.T("Yes")));
            Harness.Until(() => Layers.LayerTree.Count == 0);
            Assert.Empty(Object.FindObjectsByType<FloatModule>(FindObjectsSortMode.None));

            FileBrowser.NextAnswers.Enqueue(saved);
            ChooseMenu("File", "Open Project...");
            Harness.Until(() => Layers.LayerTree.Count == 4 && Object.FindObjectsByType<FloatModule>(FindObjectsSortMode.None).Length == 1);
            Harness.Frames(10);
            Assert.Equal(0.5f, Layers.LayerTree[1].GetOpacity().Value);
            Assert.Equal(140f, Tempo.bpm.Value);
            Assert.Equal(before, Object.FindFirstObjectByType<SaveProject>().BuildProjectJson(true));
        }
    }
}
