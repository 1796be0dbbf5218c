using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SymeVex.Tests
{
    /// <summary>The program's check modes, each run from the start as the README starts them: the runners read
    /// their flags from the process's command line, so each mode runs the built program (SymeVex.dll, beside this
    /// assembly) as a child process with its flag, a temp output folder and its own XDG_CONFIG_HOME. The
    /// runs start together; each test waits for its own.</summary>
    public class CommandLineModeTests : IClassFixture<CommandLineModeTests.Runs>
    {
        /// <summary>Checks that the plain renderer cannot pass (README, "Check modes"), each with what its failure
        /// says: those that read pixels back through a shader (drawing through one gives a copy), those that read a
        /// shader's declared properties (the shaders are not in the repository; their placeholders declare none),
        /// and the one that needs a Spout/Syphon sender, which only Windows and macOS have.</summary>
        static readonly Dictionary<string, string> PlainRendererFailures = new Dictionary<string, string>
        {
            ["FieldChain.Unhandled"] = "BufferSample went black", ["Blob.Unhandled"] = "BlobStamp did not draw",
            ["EyeNodes.Unhandled"] = "ZoomCrop center is not", ["SvgPath.Unhandled"] = "StrokeRender did not draw",
            ["StackMixer.Unhandled"] = "StackMixer.TransparentBase: expected", ["Glow.Unhandled"] = "no glow appeared",
            ["LayerMix.Unhandled"] = "LayerMix.AlphaBlendStraight: expected",
            ["AlphaConvert.Unhandled"] = "AlphaConvert.Premultiply: expected",
            ["NodePortSuggestion.Color.Filter.Present"] = "", ["NodePortSuggestion.Color.Generator.Present"] = "",
            ["NodePortSuggestion.Texture.Filter.Present"] = "", ["Record.Unhandled"] = "MatryoshkaFeedback released property",
            ["SyphonSender.NameRestored"] = "",
        };

        public sealed class Runs
        {
            public readonly Task<Run> NodeRoundTrip = Run.Start(null, "--run-node-roundtrip", "--roundtrip-output", "{out}");
            public readonly Task<Run> CiChecks = Run.Start(null, "--run-ci-checks", "--ci-output", "{out}",
                "--expected-edition", "Online", "--ci-reset-license-cache");
            public readonly Task<Run> CiChecksOfAnotherBuild = Run.Start(null, "--run-ci-checks", "--ci-output", "{out}",
                "--expected-build-id", "another-build");
            public readonly Task<Run> LayerBench = Run.Start(null, "--run-layer-bench", "--bench-output", "{out}",
                "--bench-counts", "1,2", "--bench-warmup", "2", "--bench-sample", "10");
            public readonly Task<Run> AppSmoke = Run.Start(MakeApp, "--run-app-smoke-validator", "--eval-app", "{out}/app",
                "--eval-output", "{out}", "--eval-scenario", "crossfader");
            public readonly Task<Run> AppLeak = Run.Start(null, "--run-app-leak-test", "--leak-output", "{out}", "--leak-cycles", "1");

            static void MakeApp(string dir)
            {
                Directory.CreateDirectory(Path.Combine(dir, "app"));
                File.WriteAllText(Path.Combine(dir, "app", "synapse-app.json"), "{\"id\":\"local.smoke\",\"name\":\"Smoke\"}");
                File.WriteAllText(Path.Combine(dir, "app", "index.html"), "<html><body><script>synapse.app.ready();</script></body></html>");
            }
        }

        public sealed class Run
        {
            public int ExitCode;
            public string Output;
            public string Log;

            public JObject Report(string file)
            {
                string path = Path.Combine(Output, file);
                Assert.True(File.Exists(path), $"{file} was not written; the run's log ends:\n{Tail()}");
                return JObject.Parse(File.ReadAllText(path));
            }

            public string Tail() => Log.Length > 4000 ? Log.Substring(Log.Length - 4000) : Log;

            public static Task<Run> Start(Action<string> prepare, params string[] args) => Task.Run(() =>
            {
                string dir = Directory.CreateTempSubdirectory("symevex-cli-").FullName;
                string config = Path.Combine(dir, "config");
                // The media library of the run, set through the program's own Settings.json, as the harness does.
                string settings = Path.Combine(config, "unity3d", "SymeVex", "SymeVex", "Settings", "Settings.json");
                Directory.CreateDirectory(Path.GetDirectoryName(settings));
                string library = Directory.CreateDirectory(Path.Combine(dir, "library")).FullName;
                File.WriteAllText(settings, new JObject { ["parentPath"] = library }.ToString());
                prepare?.Invoke(dir);

                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SymeVex.dll"));
                foreach (string arg in args) start.ArgumentList.Add(arg.Replace("{out}", dir));
                start.Environment["XDG_CONFIG_HOME"] = config;
                var log = new StringBuilder();
                using var process = new Process { StartInfo = start };
                process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(10 * 60 * 1000))
                {
                    process.Kill(true);
                    throw new TimeoutException($"{args[0]} did not quit:\n{log}");
                }
                process.WaitForExit();
                return new Run { ExitCode = process.ExitCode, Output = dir, Log = log.ToString() };
            });
        }

        readonly Runs runs;
        public CommandLineModeTests(Runs runs) { this.runs = runs; }

        static JToken Check(JObject report, string name) => report["checks"].FirstOrDefault(c => (string)c["name"] == name);

        [Fact]
        public async Task NodeRoundTripReportsItsChecksAndEveryCheckWithoutGpuPasses()
        {
            var run = await runs.NodeRoundTrip;
            var report = run.Report("node-roundtrip-report.json");
            var checks = report["checks"].ToList();
            Assert.True(checks.Count > 1000, $"only {checks.Count} checks");
            Assert.Equal((bool)report["success"] ? 0 : 1, run.ExitCode);
            // A family that needs no GPU: save, load and compare, all in the program's own code.
            Assert.True((bool)Check(report, "Signal.ADSR.Attack")["passed"]);
            var failed = checks.Where(c => !(bool)c["passed"] && !(PlainRendererFailures.TryGetValue((string)c["name"], out var says)
                && ((string)c["details"]).Contains(says))).Select(c => c["name"] + ": " + c["details"]).ToList();
            Assert.True(failed.Count == 0, "failed:\n" + string.Join("\n", failed));
        }

        [Fact]
        public async Task CiChecksReportEditionManifestVersionAndLicenceAndExitWithTheReportsCode()
        {
            var run = await runs.CiChecks;
            var report = run.Report("ci-report.json");
            Assert.True(0 == run.ExitCode, run.Tail());
            Assert.Equal(0, (int)report["failCount"]);
            Assert.Equal("Online", (string)Check(report, "Edition")["value"]);
            Assert.Equal("Pass", (string)Check(report, "Manifest.Edition.Match")["status"]);
            // The release manifest, the build version data and the program's own version are one version.
            string version = (string)Check(report, "Manifest.Version")["value"];
            Assert.Equal(version, (string)Check(report, "AppBuildVersion.Version")["value"]);
            Assert.Equal(version, (string)Check(report, "AppVersion")["value"]);
            Assert.Equal((string)Check(report, "Manifest.BuildId")["value"], (string)Check(report, "AppBuildVersion.BuildID")["value"]);
            // The online edition starts as Demo once the licence cache is cleared.
            Assert.Equal("Pass", (string)Check(report, "License.OnlineStartsAsDemo")["status"]);
            Assert.True(File.Exists(Path.Combine(run.Output, "ci-screenshot.png")));

            // Another build's id fails the manifest and version checks, and the program exits with 1.
            var other = await runs.CiChecksOfAnotherBuild;
            var otherReport = other.Report("ci-report.json");
            Assert.Equal(1, other.ExitCode);
            Assert.Equal("Fail", (string)Check(otherReport, "BuildId.Match")["status"]);
            Assert.Equal("Fail", (string)Check(otherReport, "AppBuildVersion.BuildID.Match")["status"]);
        }

        [Fact]
        public async Task LayerBenchWritesItsCsvAndMeta()
        {
            var run = await runs.LayerBench;
            Assert.Equal(0, run.ExitCode);
            string[] csv = File.ReadAllLines(Path.Combine(run.Output, "bench-result.csv"));
            Assert.StartsWith("variant,layerCount,", csv[0]);
            // baseline, then identity and transform for each count, then the two group variants
            Assert.Equal(new[] { "baseline", "identity", "transform", "identity", "transform", "group1", "group2" },
                csv.Skip(1).Select(l => l.Split(',')[0]));
            var meta = run.Report("bench-meta.json");
            Assert.Equal("1,2", (string)meta["layerCounts"]);
            Assert.Equal(10, (int)meta["sampleFrames"]);
        }

        [Fact]
        public async Task AppSmokeAndLeakRunsWriteTheirReports()
        {
            var smoke = await runs.AppSmoke;
            var report = smoke.Report("eval-report.json");
            Assert.Equal((bool)report["success"] ? 0 : 1, smoke.ExitCode);
            Assert.True((bool)Check(report, "Project.Load")["passed"]);
            // No script runs in the stand-in web view, so the app never calls ready; it still stops clean.
            Assert.False((bool)Check(report, "App.Ready")["passed"]);
            Assert.True((bool)Check(report, "App.CleanStop")["passed"]);

            var leak = await runs.AppLeak;
            var leakReport = leak.Report("app-leak-report.json");
            Assert.Equal((bool)leakReport["success"] ? 0 : 1, leak.ExitCode);
            Assert.Single(leakReport["cycleResults"]);
            Assert.True((bool)Check(leakReport, "Leak.Cycle01.RegistryEmpty")["passed"]);
            Assert.True((bool)Check(leakReport, "Leak.Cycle01.RuntimeInstances")["passed"]);
        }
    }
}
