using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// `shader.*` — shader authoring-and-loading API group.
    /// The single save-from-GLSL path: `shader.fromGLSL` runs the bundled fxconv
    /// converter over an authored fragment + metadata, producing a bundle directory
    /// that <see cref="EffectLoader"/> can load.
    /// </summary>
    public sealed class ShaderApi : IAppApiGroup
    {
        /// <summary>Converter timeout. A minute means something wedged.</summary>
        const int ConversionTimeoutMs = 60000;

        public void Register(AppApiRegistry registry)
        {
            // File-writing only.
            registry.RegisterFileWriting("shader.fromGLSL", FromGlsl);
        }

        static async UniTask<JToken> FromGlsl(AppApiContext context, JObject parameters)
        {
            // `source` is accepted as a fallback name only when `frag` is absent or null; an empty
            // `frag` string is not replaced by `source` and is rejected below.
            string frag = parameters.Value<string>("frag")
                ?? parameters.Value<string>("source");
            if (string.IsNullOrEmpty(frag))
                throw SynapseAppApiException.InvalidParams("frag is required",
                    "Pass the mainImage-style GLSL fragment source as `frag` (see SHADER_EFFECTS.md §1).");

            // A string or array passed as `meta` fails the cast and is reported as missing, the
            // same as an absent value.
            var meta = parameters["meta"] as JObject;
            if (meta == null)
                throw SynapseAppApiException.InvalidParams("meta is required",
                    "Pass the .shader.json metadata OBJECT as `meta` (name + inputs + uniforms_provided; see SHADER_EFFECTS.md §1).");

            // Pinned converter location. A node-run build (dist/index.js) is run
            // through node; a standalone executable is spawned directly.
            var (fileName, argsPrefix) = ResolveConverter();

            // Each call gets its own GUID-named directory, so concurrent conversions never share
            // input files or a bundle directory. The directory is left in place because its
            // `bundle` path is the return value.
            string workDir = Path.Combine(Path.GetTempPath(), "SymeVex", "shaderfx", Guid.NewGuid().ToString("N"));
            string bundleDir = Path.Combine(workDir, "bundle");
            Directory.CreateDirectory(workDir);
            string fragPath = Path.Combine(workDir, "input.frag");
            string metaPath = Path.Combine(workDir, "input.shader.json");
            // UTF8Encoding(false) writes no byte-order mark, so the converter reads the file
            // starting at the first character of the source.
            File.WriteAllText(fragPath, frag, new UTF8Encoding(false));
            File.WriteAllText(metaPath, meta.ToString(), new UTF8Encoding(false));

            // Every path is wrapped in double quotes so temp paths containing spaces stay single
            // arguments. argsPrefix is either empty or ends in a space.
            string arguments = argsPrefix + "\"" + fragPath + "\" \"" + metaPath + "\" -o \"" + bundleDir + "\"";

            // Off-thread: the converter can run for seconds. The tuple carries
            // everything needed back on the calling thread.
            var (exitCode, stdOut, stdErr, timedOut) = await UniTask.RunOnThreadPool(
                () => RunConverter(fileName, arguments), configureAwait: true, cancellationToken: default);

            // A timeout is checked before the exit code because the killed process reports -1,
            // which would otherwise surface as an ordinary conversion failure.
            if (timedOut)
                throw SynapseAppApiException.InvalidParams(
                    $"GLSL conversion timed out after {ConversionTimeoutMs / 1000}s",
                    "The converter was killed. If the shader is pathological simplify it; otherwise check the fxconv installation (SymeVex > Synapse Apps > Update fxconv).");

            if (exitCode != 0)
            {
                // fxconv reports its own diagnostics on stderr; they are passed through
                // verbatim (stdout when stderr is empty).
                string detail = string.IsNullOrEmpty(stdErr) ? stdOut : stdErr;
                throw SynapseAppApiException.InvalidParams(
                    $"GLSL conversion failed (exit {exitCode}): {detail}",
                    "The message above is the shader compiler's own output — fix the GLSL/metadata it points at (see SHADER_EFFECTS.md §1 for the authoring rules).");
            }

            // A zero exit code alone is not trusted; binding.json is the marker that a loadable
            // bundle was actually written.
            string bindingPath = Path.Combine(bundleDir, "binding.json");
            if (!File.Exists(bindingPath))
                throw new SynapseAppApiException("internal",
                    "Converter reported success but produced no binding.json",
                    "Expected " + bindingPath + "; converter stdout: " + stdOut);

            var binding = JObject.Parse(File.ReadAllText(bindingPath));
            // A binding without a name yields an empty string rather than null, so callers always
            // receive a string.
            return new JObject
            {
                ["bundle"] = bundleDir,
                ["name"] = binding.Value<string>("name") ?? "",
            };
        }

        /// <summary>Runs the converter, reading both pipes while it runs, and returns
        /// their trimmed contents. Kills the process on timeout.</summary>
        public static (int exitCode, string stdOut, string stdErr, bool timedOut) RunConverter(string fileName, string arguments)
        {
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };

                // Both pipes are drained asynchronously before waiting. If a full stdout or stderr
                // buffer were left unread, the converter could block on a write and only end at
                // the timeout.
                process.Start();
                var stdOutTask = process.StandardOutput.ReadToEndAsync();
                var stdErrTask = process.StandardError.ReadToEndAsync();

                if (!process.WaitForExit(ConversionTimeoutMs))
                {
                    process.Kill();
                    // The second, unbounded wait lets the kill complete before the process is
                    // disposed. Output collected up to that point is discarded.
                    process.WaitForExit();
                    return (-1, "", "", true);
                }

                // After the bounded wait succeeds, `.Result` collects the pipe contents; the read
                // tasks complete once the process closes its pipes.
                return (process.ExitCode, stdOutTask.Result.Trim(), stdErrTask.Result.Trim(), false);
            }
        }

        /// <summary>Where the bundled converter lives under StreamingAssets.</summary>
        public static string FxconvToolsFolder =>
            Path.Combine(Application.streamingAssetsPath, "SynapseApps", "Tools", "fxconv");

        /// <summary>(fileName, argsPrefix): the bundled executable (argsPrefix empty), or
        /// — development override via SYMEVEX_FXCONV — `node` + the dist script when
        /// that env var points at one. Throws when nothing is installed.</summary>
        public static (string fileName, string argsPrefix) ResolveConverter()
        {
            // Only macOS uses the extension-less name; every other platform, Linux included, looks
            // for fxconv.exe.
            bool posix = Application.platform == RuntimePlatform.OSXEditor
                      || Application.platform == RuntimePlatform.OSXPlayer;
            string exeName = posix ? "fxconv" : "fxconv.exe";
            string bundled = Path.Combine(FxconvToolsFolder, exeName);
            // The bundled converter takes precedence. SYMEVEX_FXCONV is consulted only when
            // nothing is installed under StreamingAssets.
            if (File.Exists(bundled))
                return (bundled, "");

            string env = System.Environment.GetEnvironmentVariable("SYMEVEX_FXCONV");
            if (!string.IsNullOrEmpty(env) && File.Exists(env))
            {
                // .js overrides run through node; a compatible standalone executable
                // is spawned directly.
                return env.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                    ? ("node", "\"" + env + "\" ")
                    : (env, "");
            }

            // An environment variable that is set but points at a missing file is ignored silently
            // and ends up here too.
            throw SynapseAppApiException.NotFound(
                "The fxconv shader converter is not installed",
                "Install the pinned converter via 'SymeVex > Synapse Apps > Update fxconv' (expected at " + FxconvToolsFolder +
                "), or for development set the SYMEVEX_FXCONV environment variable to fxconv's dist/index.js (run through node) or a compatible executable.");
        }
    }
}
