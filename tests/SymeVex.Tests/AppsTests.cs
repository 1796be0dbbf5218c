using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SymeVex.Serialize;
using SymeVex.SynapseApps;
using SymeVex.Startup;
using SymeVex.SynapseApps.DevTools;
using SymeVex.UIToolkit;
using UnityEngine.UIElements;
using Vuplex.WebView;
using Xunit;

namespace SymeVex.Tests
{
    /// <summary>HTML apps (J42) and the MCP dev server (J43), from the start. Each test removes the app folders it
    /// made.</summary>
    public sealed class AppsTests : IDisposable
    {
        /// <summary>
        /// Reads the window's private web view field by reflection. If that field were renamed,
        /// GetField would return null and every Page call would throw NullReferenceException.
        /// </summary>
        static readonly FieldInfo PageField = typeof(SynapseAppWindow).GetField("webViewPrefab", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Holds app folders, temp project folders and dev folders made by a test. Dispose deletes
        /// them recursively, and skips a path that was never created because of the
        /// Directory.Exists check.
        /// </summary>
        readonly List<string> madeFolders = new List<string>();

        public void Dispose()
        {
            foreach (var folder in madeFolders)
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>An app folder in the Apps folder: its manifest, an index.html and the extra files given.</summary>
        string MakeApp(string id, string indexHtml, params (string name, string text)[] files)
        {
            // The folder is the id, a dash and the first eight hex digits of a new GUID, so tests
            // and runs that reuse an id get separate folders. The manifest still gives the bare
            // id, so the app id stays, for example, "hello".
            string folder = Path.Combine(AppLibrary.AppsFolder, id + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            madeFolders.Add(folder);
            Directory.CreateDirectory(folder);
            // Prepend writes index.html first, so an extra file that is also named index.html
            // would overwrite it.
            foreach (var (name, text) in files.Prepend(("index.html", indexHtml)))
                File.WriteAllText(Path.Combine(folder, name), text);
            // The id goes into both id and name without escaping, so it must hold no quote or
            // backslash. The doubled braces are literal braces of the interpolated string.
            File.WriteAllText(Path.Combine(folder, SynapseAppProject.ManifestFileName), $"{{\"id\":\"{id}\",\"name\":\"{id}\"}}");
            return folder;
        }

        /// <summary>
        /// The UniTask becomes a Task and is polled through Harness.Until, so the player's frames
        /// keep running its continuations. GetAwaiter().GetResult() then rethrows a failure as its
        /// own exception rather than an AggregateException.
        /// </summary>
        static T Await<T>(UniTask<T> task)
        {
            var t = task.AsTask();
            Harness.Until(() => t.IsCompleted);
            return t.GetAwaiter().GetResult();
        }

        static void Await(UniTask task)
        {
            var t = task.AsTask();
            Harness.Until(() => t.IsCompleted);
            t.GetAwaiter().GetResult();
        }

        static SynapseAppProject Listed(SynapseAppRuntime runtime, string folder)
        {
            SynapseAppProject project = null;
            // A folder written by MakeApp may not be in runtime.Projects yet, so this polls for
            // the project whose FolderPath matches exactly.
            Harness.Until(() => (project = runtime.Projects.FirstOrDefault(p => p.FolderPath == folder)) != null);
            return project;
        }

        /// <summary>The start, with the Apps menu: its controller bootstraps once a process (a player runs one
        /// start), so each test's start bootstraps it again. The runtime exists once the Apps menu is filled.</summary>
        static SynapseAppRuntime Start()
        {
            // The field is static, so SetValue takes null as its target. Without this reset, a
            // second Start in the same process, as in the tests that restart, would skip
            // bootstrapping.
            typeof(AppsMenuController).GetField("bootstrapped", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            Harness.Start();
            Harness.Until(() => SynapseAppRuntime.Instance != null);
            return SynapseAppRuntime.Instance;
        }

        static bool Shown(VisualElement element)
        {
            // An element counts as shown only if neither it nor any ancestor resolves to display
            // None. For null the loop never runs, and element != null gives false.
            for (var e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return element != null;
        }

        /// <summary>The path the next file dialog chooses (an answer left by an earlier test is dropped).</summary>
        static void Answer(string path)
        {
            Crosstales.FB.FileBrowser.NextAnswers.Clear();
            Crosstales.FB.FileBrowser.NextAnswers.Enqueue(path);
        }

        /// <summary>Starts the app of the folder from its Apps menu item once the library lists it.</summary>
        static SynapseAppInstance StartListed(string folder)
        {
            var runtime = SynapseAppRuntime.Instance;
            var project = Listed(runtime, folder);
            // The menu item is the project's name; MakeApp sets it equal to the id.
            Harness.ChooseMenu("Apps", project.Name);
            SynapseAppInstance instance = null;
            // The instance is looked up by the project's id. The null-conditional yields null
            // until the instance exists, so polling continues until it also reaches Running.
            Harness.Until(() => (instance = runtime.GetInstance(project.Id))?.State.Value == SynapseAppState.Running);
            return instance;
        }

        /// <summary>The web view stand-in that shows the instance's page.</summary>
        static StandInWebView Page(SynapseAppInstance instance) =>
            (StandInWebView)((CanvasWebViewPrefab)PageField.GetValue(instance.Window)).WebView;

        /// <summary>Posts {id, method, params} as the page would and returns the host's answer to it.</summary>
        static JObject Ask(StandInWebView page, string method, JObject parameters = null)
        {
            // A fresh GUID tells this reply apart from all earlier ones, because PostedMessages
            // keeps every message the host has posted.
            string id = Guid.NewGuid().ToString("N");
            // EmitMessage raises MessageEmitted synchronously, so the host's handler runs inside
            // this call. Its reply may still come in a later frame, hence the poll below.
            page.EmitMessage(new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JObject() }.ToString());
            JObject answer = null;
            // Every posted message is parsed again on each poll. A message without an id casts to
            // null and never matches.
            Harness.Until(() => (answer = page.PostedMessages.Select(JObject.Parse).FirstOrDefault(m => (string)m["id"] == id)) != null);
            return answer;
        }

        [Fact]
        public void AppFolderIsListedStartedWithItsFilesInlinedAndAnswersTheBridge()
        {
            Start();
            string folder = MakeApp("hello",
                "<html><head><link rel=\"stylesheet\" href=\"style.css\"></head><body><script src=\"main.js\"></script></body></html>",
                ("style.css", "body { color: red }"), ("main.js", "window.started = true"));

            var instance = StartListed(folder);

            Assert.Equal(SynapseAppState.Running, instance.State.Value);
            var page = Page(instance);
            // Each linked stylesheet and script file is inlined in index.html as a style or script
            // block, with the file's text between newlines.
            Assert.Contains("<style>\nbody { color: red }\n</style>", page.Html);
            Assert.Contains("<script>\nwindow.started = true\n</script>", page.Html);
            // The src reference itself must be gone, not just the file's text added.
            Assert.DoesNotContain("main.js", page.Html);

            var created = Ask(page, "modules.create", new JObject { ["type"] = "Float" });
            Assert.True((bool)created["ok"], created.ToString());
            // A node made through the bridge goes into a hidden project owned by the instance,
            // with ownerAppId equal to the InstanceId. The next line checks that it stays out of
            // the active project.
            var hidden = EdgeManager.instance.ProjectManager.Projects.Single(p => p.ownerAppId == instance.InstanceId);
            Assert.Contains(hidden.modules, m => m.moduleData.guidStr == (string)created["result"]["nodeId"]);
            Assert.DoesNotContain(EdgeManager.instance.ProjectManager.ActiveProject.modules, m => m.moduleData.guidStr == (string)created["result"]["nodeId"]);

            var unknown = Ask(page, "modules.craete");
            Assert.False((bool)unknown["ok"]);
            Assert.Equal("unknown_method", (string)unknown["error"]["code"]);
            // A misspelled method is rejected with the code unknown_method and a hint naming the
            // closest method.
            Assert.StartsWith("Did you mean: modules.create", (string)unknown["error"]["hint"]);
        }

        [Fact]
        public void StopAndReloadChangeTheStateAndStorageKeepsAValueAcrossARestart()
        {
            Start();
            string folder = MakeApp("keeper", "<html><body>one</body></html>");
            var instance = StartListed(folder);
            Assert.True((bool)Ask(Page(instance), "storage.set", new JObject { ["key"] = "volume", ["value"] = 0.5 })["ok"]);
            // Creating a node makes the instance own a hidden project. This lets the check after
            // stopping confirm that the project is removed.
            Assert.True((bool)Ask(Page(instance), "modules.create", new JObject { ["type"] = "Float" })["ok"]);

            Await(SynapseAppRuntime.Instance.StopInstanceAsync(instance.InstanceId));
            Assert.Equal(SynapseAppState.Stopped, instance.State.Value);
            Assert.Null(SynapseAppRuntime.Instance.GetInstance(instance.InstanceId));
            Assert.DoesNotContain(EdgeManager.instance.ProjectManager.Projects, p => p.ownerAppId == instance.InstanceId);

            // A second start in the same test; storage.get must still return the value set before
            // the stop, read back as the double 0.5.
            Start();
            instance = StartListed(folder);
            var page = Page(instance);
            var stored = Ask(page, "storage.get", new JObject { ["key"] = "volume" });
            Assert.Equal(0.5, (double)stored["result"]["value"]);

            File.WriteAllText(Path.Combine(folder, "index.html"), "<html><body>two</body></html>");
            // The reload is not awaited here. The state is already Reloading and the rewritten
            // index.html is already in the page when the call returns, and the task completes only
            // after the page answers app.ready.
            var reload = SynapseAppRuntime.Instance.ReloadInstanceAsync(instance.InstanceId).AsTask();
            Assert.Equal(SynapseAppState.Reloading, instance.State.Value);
            Assert.Contains("two", page.Html);
            Ask(page, "app.ready");
            Harness.Until(() => reload.IsCompleted);
            Assert.Equal(SynapseAppState.Running, instance.State.Value);
        }

        [Fact]
        public void TwoSlotsOfAnAppKeepEachOthersStorageKeys()
        {
            var runtime = Start();
            string folder = MakeApp("pair", "<html></html>");
            // This overwrites MakeApp's manifest before the library lists the folder, so the app
            // is listed as multiInstance and gets "New Slot" menu items.
            File.WriteAllText(Path.Combine(folder, SynapseAppProject.ManifestFileName), "{\"id\":\"pair\",\"name\":\"pair\",\"multiInstance\":true}");
            Listed(runtime, folder);
            Harness.ChooseMenu("Apps", "pair — New Slot");
            // Each New Slot choice adds one more running instance, so the count goes 1 and then 2.
            Harness.Until(() => runtime.InstancesForApp("pair").Count(i => i.State.Value == SynapseAppState.Running) == 1);
            Harness.ChooseMenu("Apps", "pair — New Slot");
            Harness.Until(() => runtime.InstancesForApp("pair").Count(i => i.State.Value == SynapseAppState.Running) == 2);
            var pages = runtime.InstancesForApp("pair").Select(Page).ToList();
            // A storage.get on each page first confirms that both bridges answer before any write.
            Ask(pages[0], "storage.get", new JObject { ["key"] = "a" });
            Ask(pages[1], "storage.get", new JObject { ["key"] = "b" });

            Ask(pages[0], "storage.set", new JObject { ["key"] = "a", ["value"] = 1 });
            Ask(pages[1], "storage.set", new JObject { ["key"] = "b", ["value"] = 2 });
            // Both slots write into the one AppStorage of the app id "pair", and the assertion
            // expects the keys in the order "a" then "b".
            Assert.Equal(new[] { "a", "b" }, new AppStorage("pair").Keys());
        }

        [Fact]
        public void ASavedFileReloadsTheAppAndTheHubConsoleShowsThePageConsole()
        {
            var runtime = Start();
            string folder = MakeApp("watched", "<html><body><script src=\"main.js\"></script></body></html>", ("main.js", "let v = 1"));
            var project = Listed(runtime, folder);
            var row = HubRow(project.Name);
            // The hub row's Open button starts the app the same way the Apps menu does.
            UIElementsInput.Click(ButtonIn(row, "Open"));
            SynapseAppInstance instance = null;
            Harness.Until(() => (instance = runtime.GetInstance(project.Id))?.State.Value == SynapseAppState.Running);
            var page = Page(instance);

            File.WriteAllText(Path.Combine(folder, "main.js"), "let v = 2");
            // The write time is set a minute ahead so that it differs from the time the file had
            // when the app loaded it.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "main.js"), DateTime.UtcNow.AddMinutes(1));
            Harness.Until(() => instance.State.Value == SynapseAppState.Reloading, 300);
            Assert.Contains("let v = 2", page.Html);
            Ask(page, "app.ready");
            Harness.Until(() => instance.State.Value == SynapseAppState.Running);

            page.EmitConsoleMessage(ConsoleMessageLevel.Error, "boom", "main.js", 3);
            // HubRow reopens the hub through the menu and searches again, instead of keeping the
            // earlier row element.
            row = HubRow(project.Name);
            // The "⋯" button comes first in this click sequence, then the Console button is looked
            // up in the same row.
            UIElementsInput.Click(ButtonIn(row, "⋯"));
            UIElementsInput.Click(ButtonIn(row, "Console"));
            Window console = null;
            Harness.Until(() => (console = UIManager.instance.Windows.Values.FirstOrDefault(w => w.Title.Value == "Console - watched")) != null);
            // The console window's last Label holds the log text. Hot-reload notes appear as "log:
            // …" and page errors as "level: message (source:line)".
            string text = console.Query<Label>().ToList().Last().text;
            Assert.Contains("log: hot reload: main.js changed", text);
            Assert.Contains("error: boom (main.js:3)", text);
        }

        [Fact]
        public void AppSavedWithTheProjectIsRestartedWithItsStateWhenTheProjectOpens()
        {
            Start();
            var instance = StartListed(MakeApp("restored", "<html></html>"));
            // The state passed to app.setState is what the project file must carry and hand back
            // after reopening.
            Ask(Page(instance), "app.setState", new JObject { ["state"] = new JObject { ["scene"] = 3 } });
            string file = Path.Combine(Directory.CreateTempSubdirectory("project-").FullName, "show.synapse");
            // The temp folder is recorded so that Dispose deletes it along with the saved project
            // file.
            madeFolders.Add(Path.GetDirectoryName(file));
            Answer(file);
            Harness.ChooseMenu("File", "Save Project...");
            Harness.Until(() => File.Exists(file));

            // A fresh start, so the instance can only come back by opening the saved project.
            var runtime = Start();
            Answer(file);
            Harness.ChooseMenu("File", "Open Project...");
            SynapseAppInstance restored = null;
            // The restored instance keeps the InstanceId it had when the project was saved.
            Harness.Until(() => (restored = runtime.GetInstance(instance.InstanceId))?.State.Value == SynapseAppState.Running);
            var page = Page(restored);
            Ask(page, "app.ready");

            JObject restoreEvent = null;
            // After app.ready, the host posts a message of type app.restore that holds the saved
            // state, so scene comes back as 3.
            Harness.Until(() => (restoreEvent = page.PostedMessages.Select(JObject.Parse).FirstOrDefault(m => (string)m["type"] == "app.restore")) != null);
            Assert.Equal(3, (int)restoreEvent["state"]["scene"]);
        }

        static Window Hub()
        {
            Harness.ChooseMenu("Apps", "App Hub…");
            Window hub = null;
            // The hub is found by its window title "AppHub", not by the menu label.
            Harness.Until(() => (hub = UIManager.instance.Windows.Values.FirstOrDefault(w => w.Title.Value == "AppHub")) != null);
            return hub;
        }

        /// <summary>The App Hub's row of the named app (its summary line and fold-out details).</summary>
        static VisualElement HubRow(string appName) =>
            Hub().Query<Label>().ToList().First(l => l.text == appName).parent.parent;

        static Button ButtonIn(VisualElement element, string text) => element.Query<Button>().ToList().First(b => b.text == text);

        [Fact]
        public void AppHubMakesANewAppFromTheTemplateAndLinksADevFolder()
        {
            var runtime = Start();
            var hub = Hub();
            Button ButtonNamed(string text) => ButtonIn(hub, text);

            string name = "Hub App " + Guid.NewGuid().ToString("N").Substring(0, 8);
            string created = Path.Combine(AppLibrary.AppsFolder, name);
            madeFolders.Add(created);
            UIElementsInput.Click(ButtonNamed("New"));
            // The first TextField in the hub is taken as the name field shown after New.
            hub.Q<TextField>().value = name;
            UIElementsInput.Click(ButtonNamed("Create"));
            var project = runtime.Projects.Single(p => p.FolderPath == created);
            // The id is "local." followed by the name in lower case with its spaces turned into
            // dashes. For example, "Hub App 0f3c9a71" gives "local.hub-app-0f3c9a71". Substring(8)
            // drops the eight characters of "Hub App ", and the GUID's "N" digits are already
            // lower case.
            Assert.Equal("local.hub-app-" + name.Substring(8).ToLowerInvariant(), project.Id);
            // The template's main.js must call window.synapse.app.ready().
            Assert.Contains("window.synapse.app.ready()", File.ReadAllText(Path.Combine(created, "main.js")));

            string dev = Directory.CreateTempSubdirectory("dev-app-").FullName;
            madeFolders.Add(dev);
            File.WriteAllText(Path.Combine(dev, SynapseAppProject.ManifestFileName), "{\"id\":\"dev.app\",\"name\":\"Dev App\"}");
            // The next folder dialog, opened by the Add button, picks the dev folder.
            Answer(dev);
            UIElementsInput.Click(ButtonNamed("Add"));
            Harness.Until(() => runtime.Projects.Any(p => p.Id == "dev.app"));

            // A fresh start still lists the dev folder at its own path, so the link outlives the
            // start that made it.
            Assert.Contains(Start().Projects, p => p.Id == "dev.app" && p.FolderPath == dev);
        }

        /// <summary>A JSON-RPC tools/call to the running server, answered while the player runs frames.</summary>
        static HttpResponseMessage Post(AppMcpServer server, string tool, JObject arguments = null, string origin = null)
        {
            // The HttpClient is disposed when this method returns; the response has been read into
            // post.Result by then.
            using var http = new HttpClient();
            var body = new JObject
            {
                ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call",
                ["params"] = new JObject { ["name"] = tool, ["arguments"] = arguments ?? new JObject() }
            };
            var request = new HttpRequestMessage(HttpMethod.Post, server.Endpoint) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            // The Origin header is sent only when one is given, which lets one test call the
            // server as a page would.
            if (origin != null) request.Headers.Add("Origin", origin);
            var post = http.SendAsync(request);
            // Result is read only after Harness.Until sees the send complete, so the player's
            // frames keep running until the answer arrives.
            Harness.Until(() => post.IsCompleted);
            return post.Result;
        }

        /// <summary>
        /// Returns the JSON-RPC "result" member of the response body. A body without one gives
        /// null.
        /// </summary>
        static JObject Call(AppMcpServer server, string tool, JObject arguments = null) =>
            (JObject)JObject.Parse(Post(server, tool, arguments).Content.ReadAsStringAsync().GetAwaiter().GetResult())["result"];

        static int FreePort()
        {
            // Binding to port 0 makes the system choose an unused loopback port. The port is read
            // back and the listener stopped, so the server can bind it.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void McpServerAnswersAGraphRequestAndRefusesAWriteAtReadOnly()
        {
            // Harness.Start alone is enough here, because the Apps menu is not used.
            Harness.Start();
            var server = AppMcpServer.Ensure();
            server.Port = FreePort();
            Assert.True(server.EnableAndStart());
            // SystemSettings.Values outlives the test, so the access level is saved here and
            // restored in finally, along with stopping the server.
            int access = SystemSettings.Values.mcpAccessLevel;
            try
            {
                var state = Call(server, "graph_state");
                Assert.False((bool)state["isError"]);
                // The tool's text content is itself a JSON string, so it is parsed a second time
                // to read projectName.
                Assert.Equal("Default", (string)JObject.Parse((string)state["content"][0]["text"])["projectName"]);
                // A request whose Origin header names a web page is refused with 403 Forbidden.
                Assert.Equal(System.Net.HttpStatusCode.Forbidden, Post(server, "graph_state", origin: "http://page.example").StatusCode);

                SystemSettings.Values.mcpAccessLevel = (int)AppMcpServer.AccessLevel.ReadOnly;
                var refused = Call(server, "graph_create_node", new JObject { ["type"] = "Float" });
                Assert.True((bool)refused["isError"]);
                Assert.Contains("needs the 'Edit graph' permission", (string)refused["content"][0]["text"]);
                // At ReadOnly the create call reports isError, and the active project stays empty.
                Assert.Empty(EdgeManager.instance.ProjectManager.ActiveProject.modules);
            }
            finally
            {
                SystemSettings.Values.mcpAccessLevel = access;
                server.StopAndDisable();
            }
        }
    }
}
