/*
 * Checks that one call to Harness.Start leaves the active project named "Default" and a window
 * titled "NodeEditor" open.
 */
using System.Linq;
using SymeVex.UIToolkit;
using Xunit;

namespace SymeVex.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensNodeEditorWithDefaultProject()
        {
            Harness.Start();
            var edge = EdgeManager.instance;
            Assert.Equal("Default", edge.ProjectManager.ActiveProject.projectName);
            // Passes if any registered window has this title.
            Assert.Contains(UIManager.instance.Windows.Values, w => w.Title.Value == "NodeEditor");
        }
    }
}
