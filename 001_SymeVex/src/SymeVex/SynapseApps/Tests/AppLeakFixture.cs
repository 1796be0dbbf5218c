/*
 * Supplies a self-contained HTML app for a resource-leak test, plus the report types its results
 * go into. Html fills HtmlTemplate, whose script waits up to 20 s for the synapse bridge, builds a
 * window, render session, mixer, layers, stack, text, an optional FX chain and ShaderFx effect,
 * outputs, a surface and a control, then logs DoneMarker with the MediaOut module id, or
 * FailMarker on any error. OutputGuidFromConsole reads that id back from a console line so a
 * caller can compare it across reloads. AppLeakReport gathers baseline counts, per-cycle results
 * and named checks, and FinalizeResult turns the checks into one verdict.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SymeVex.ModularSystemV2;
using UnityEngine;

namespace SymeVex.SynapseApps.Tests
{
    /// <summary>
    /// Stateless helpers: every member is static and derives its value on each access, so nothing
    /// is cached between test cycles.
    /// </summary>
    public static class AppLeakFixture
    {
        /// <summary>
        /// The script writes this text as a literal rather than reading this constant, so changing
        /// the value here also means editing the matching console.warn string in HtmlTemplate.
        /// </summary>
        public const string DoneMarker = "SYNAPSE_LEAK_FIXTURE_DONE";
        /// <summary>
        /// Also repeated as a literal in the script's two console.error calls, once for a bridge
        /// timeout and once for an exception thrown by run.
        /// </summary>
        public const string FailMarker = "SYNAPSE_LEAK_FIXTURE_FAILED";

        /// <summary>
        /// Verbatim string, so each double quote inside the HTML is written doubled; the
        /// __SHADERFX_BUNDLE__ token sits inside a single-quoted JS literal and is replaced only by
        /// Html, never used as is.
        /// </summary>
        const string HtmlTemplate = @"<!doctype html>
<html>
<head>
  <meta charset=""utf-8"">
  <title>Synapse App Leak Fixture</title>
  <style>
    :root { color-scheme: dark; font-family: system-ui, sans-serif; }
    body { margin: 0; background: #0c0e12; color: #e7eaf0; }
    main { padding: 12px; display: grid; gap: 10px; }
    #surface { width: 240px; height: 135px; background: #05070b; border: 1px solid #2a2f3a; }
    pre { margin: 0; font-size: 12px; color: #aeb6c8; white-space: pre-wrap; }
  </style>
</head>
<body>
  <main>
    <h1>Leak Fixture</h1>
    <div id=""surface"" data-synapse-surface-type=""texture""></div>
    <pre id=""log"">booting</pre>
  </main>
  <script>
    const logEl = document.querySelector('#log')
    function log(value) {
      logEl.textContent = typeof value === 'string' ? value : JSON.stringify(value)
    }

    async function run() {
      // 1) Child window + its web texture source.
      const child = await synapse.web.createWindow({
        id: 'leak-fixture-child',
        title: 'Leak Fixture Child',
        html: '<!doctype html><html><body style=\""margin:0;background:#123\""><canvas id=c width=320 height=180></canvas><script>const x=document.getElementById(\""c\"").getContext(\""2d\"");function f(){x.fillStyle=\""#2b6\"";x.fillRect(0,0,320,180);requestAnimationFrame(f)}f()<\/script></body></html>',
        publish: false
      })

      // 2) Offscreen render session + crossfade mixer of the child texture with itself.
      const session = await synapse.render.createSession({
        id: 'leak-fixture-session',
        output: { width: 640, height: 360 },
        exposeOutput: true
      })
      const mixer = await session.createMixer({
        id: 'leak-fixture-mixer',
        type: 'crossfade',
        inputs: [child.textureId, child.textureId],
        value: 0.5
      })

      // 2b) Keyed offscreen layer (C4): exercises the headless Layer path per cycle — prefab
      //     instantiation, Init without the structure manager/UI, transform writes, and teardown
      //     (the registry baseline check catches any leaked layer GameObject/RT).
      const olayer = await synapse.render.createLayer({
        id: 'leak-fixture-olayer',
        width: 320,
        height: 180
      })
      await olayer.setOpacity(0.5)
      await olayer.setRotationZ(15)
      await olayer.status()

      // Also an UNKEYED offscreen layer: exercises the non-idempotent ModuleResource ownership
      // path (fresh layer every load, swept on reload) that the keyed layer above never hits.
      await synapse.render.createLayer({ width: 160, height: 90 })

      // 2c) Keyed stack mixer (C5): per-cycle create/teardown of the AppStackMixer (shader RTs,
      //     ping-pong buffers) + a partial slot update through render.stack.setInput.
      const stack = await synapse.render.createStack({
        id: 'leak-fixture-stack',
        inputs: [
          { source: child.textureId, opacity: 1 },
          { source: olayer.output, opacity: 0.5, blend: 'add' }
        ]
      })
      await stack.setInput(1, { opacity: 0.25, blend: 'screen' })

      // 2d) Keyed text render (C6): TMP rig (camera/canvas/RT) create/teardown per cycle + a
      //     partial property update through render.text.set.
      const text = await synapse.render.createText({
        id: 'leak-fixture-text',
        text: 'leak fixture',
        size: 48,
        color: { r: 1, g: 1, b: 1, a: 1 }
      })
      await text.set({ text: 'leak fixture updated', align: 'center' })

      // 2e) Keyed FX chain (C7): N real FxShader modules owned by one ChainResource. The effect id
      //     is discovered from the live catalog (never hardcoded — installs differ), so this block
      //     self-skips when no FX are registered.
      const nodeTypes = await synapse.modules.types()
      const fxType = nodeTypes.find(t => t.id && t.id.indexOf('fx.') === 0)
      if (fxType) {
        await synapse.render.createChain({
          id: 'leak-fixture-chain',
          source: mixer.output,
          effects: [fxType.id]
        })
      }

      // 2f) Keyed shaderfx (ShaderFx Preview): ONE native FxEffect (FxRuntimePlugin) created and
      //     torn down per cycle, loading the golden video-glitch bundle from the repo's test
      //     fixtures, plus a param update through render.shaderfx.set. The bundle path is spliced
      //     in by the C# fixture property; empty → self-skip (machine without the fixture bundle).
      const shaderFxBundle = '__SHADERFX_BUNDLE__'
      if (shaderFxBundle) {
        const shaderFx = await synapse.render.createShaderFx({
          id: 'leak-fixture-shaderfx',
          bundle: shaderFxBundle,
          source: mixer.output,
          params: { uIntensity: 0.75 }
        })
        await shaderFx.set({ uIntensity: 0.25 })
      } else {
        // Empty path = C# ShaderFxBundlePath returned null: bundle missing, or the graphics API
        // can't run ShaderFx (Direct3D11/Metal only). Log the skip so it isn't silent — the leak
        // test still covers every other resource kind above.
        console.warn('leak-fixture shaderfx skipped: unsupported graphics API or bundle absent')
      }

      // 3) Publish a keyed MediaOut output from the mixer. The explicit id makes this get-or-create:
      //    across a reload the SAME MediaOut module (same GUID) is reused, which the reload test
      //    asserts via the moduleId echoed into the done marker below.
      const output = await synapse.output.publish({
        id: 'leak-fixture-output',
        source: mixer.output,
        name: 'Leak Fixture Output'
      })

      // 4) Publish a keyed Spout (Windows) / Syphon (macOS) output from the mixer.
      await synapse.output.publishSpout({
        id: 'leak-fixture-spout',
        source: mixer.output,
        name: 'Leak Fixture Spout'
      })

      // 5) Attach a native surface onto a DOM element. INTENTIONALLY UN-KEYED (no surfaceId): the JS
      //    SDK mints a fresh random surface id every load, so on a reload the old surface goes
      //    unclaimed and is disposed by the epoch sweep — this is the fixture's sweep-path coverage.
      await synapse.surface.attach('#surface', {
        type: 'texture',
        textureId: mixer.output,
        pointer: 'web'
      })

      // 6) Register a keyed control.
      const control = await synapse.controls.register({
        id: 'leak-fixture.done',
        label: 'Leak Fixture Done',
        type: 'float',
        min: 0,
        max: 1,
        value: 0
      })
      await control.setValue(1)

      // Signal boot-time setup is complete so the host's reload reconciliation settles immediately
      // (re-claiming everything above) instead of waiting for the 15s fallback timeout.
      await synapse.app.ready()

      log('done')
      // Warn level so the host console pipeline (which always forwards warn/error) records it. The
      // MediaOut moduleId is appended so the reload test can assert stable output identity (the GUID
      // must be identical before and after a reload).
      console.warn('SYNAPSE_LEAK_FIXTURE_DONE ' + (output && output.moduleId ? output.moduleId : 'no-module-id'))
    }

    async function boot() {
      // Wait for the bridge to install before touching it.
      let waited = 0
      while (!window.synapse && waited < 20000) { await new Promise(r => setTimeout(r, 30)); waited += 30 }
      if (!window.synapse) { console.error('SYNAPSE_LEAK_FIXTURE_FAILED bridge never installed'); return }
      try {
        await run()
      } catch (error) {
        log('failed: ' + (error && error.message))
        console.error('SYNAPSE_LEAK_FIXTURE_FAILED ' + (error && error.message ? error.message : error))
      }
    }

    boot()
  </script>
</body>
</html>";

        /// <summary>
        /// Pulls the MediaOut module id echoed after the <see cref="DoneMarker"/> in an app console
        /// message (the fixture posts the marker followed by the module id). Returns null when the
        /// message is not the done marker, or nothing follows the marker.
        /// </summary>
        public static string OutputGuidFromConsole(string consoleMessage)
        {
            // Null or empty messages end here before IndexOf, so callers can pass any console text
            // without a check.
            if (string.IsNullOrEmpty(consoleMessage)) return null;
            // Ordinal search finds the marker anywhere in the line, so a prefix added before the
            // marker does not stop the match; only the first occurrence counts.
            int markerIndex = consoleMessage.IndexOf(DoneMarker, StringComparison.Ordinal);
            if (markerIndex < 0) return null;
            // Trim drops the separator space the script writes after the marker, e.g.
            // "SYNAPSE_LEAK_FIXTURE_DONE 3f2a b" gives the tail "3f2a b".
            string tail = consoleMessage.Substring(markerIndex + DoneMarker.Length).Trim();
            // A bare marker with nothing after it yields null rather than an empty id.
            if (tail.Length == 0) return null;
            int end = tail.IndexOf(' ');
            // Only the first space-separated token is returned, so "3f2a b" gives "3f2a"; when the
            // script had no module id the result is the literal text "no-module-id", not null.
            return end < 0 ? tail : tail.Substring(0, end);
        }

        /// <summary>
        /// True when the running graphics API can host ShaderFx (Direct3D11/Metal). Mirrors
        /// ShaderFxModule's own support gate.
        /// </summary>
        public static bool IsShaderFxSupportedGraphicsApi => ShaderFxModule.IsSupportedGraphicsApi;

        /// <summary>
        /// Absolute path to the golden ShaderFx bundle (<repo>/fixtures/shaderfx-glitch), resolved
        /// from Application.dataPath (= <repo>/Assets) so the same path works from a JS string.
        /// Null when the bundle dir is missing OR the running graphics API can't load ShaderFx —
        /// the fixture then self-skips rather than crashing through a missing bundle or an
        /// unsupported-API toast.
        /// </summary>
        public static string ShaderFxBundlePath
        {
            // Checked on every read, so both the API gate and the directory test reflect the
            // current process and disk state.
            get
            {
                // The API gate runs before any path work, so on an unsupported API the directory
                // is never probed at all.
                if (!IsShaderFxSupportedGraphicsApi) return null;
                // Application.dataPath ends at the Assets folder, so the bundle is looked up under
                // Assets/NewSymeVex/SynapseApps/Tests/Fixtures/shaderfx-glitch.
                var path = Path.Combine(Application.dataPath,
                    "NewSymeVex/SynapseApps/Tests/Fixtures/shaderfx-glitch");
                // A missing directory gives null, which Html turns into an empty JS string that
                // the script treats as falsy, taking its skip branch.
                return Directory.Exists(path) ? path : null;
            }
        }

        /// <summary>
        /// Rebuilt on every access; a null bundle path becomes "", e.g. a supported API with the
        /// bundle present yields its absolute path quoted inside the script.
        /// </summary>
        public static string Html => HtmlTemplate.Replace("__SHADERFX_BUNDLE__", JsEscape(ShaderFxBundlePath ?? ""));

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; the other order would double the
        /// backslash just added to each quote. Example: C:\a'b becomes C:\\a\'b.
        /// </summary>
        static string JsEscape(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// Root of a leak run's results; public fields under [Serializable] are what Unity's serializer
    /// writes out.
    /// </summary>
    [Serializable]
    public class AppLeakReport
    {
        public string startedAtUtc;
        public string finishedAtUtc;
        public string unityVersion;
        public string platform;
        public int cycles;
        public bool success;
        public int failureCount;
        /// <summary>
        /// Every reference-typed member starts as an empty instance, so a report serialized before
        /// any cycle still has objects and empty lists rather than nulls.
        /// </summary>
        public AppLeakBaseline baseline = new AppLeakBaseline();
        public List<AppLeakCycleResult> cycleResults = new List<AppLeakCycleResult>();
        public List<AppLeakCheckResult> checks = new List<AppLeakCheckResult>();
        public List<string> capturedErrors = new List<string>();

        /// <summary>
        /// details defaults to an empty string, so a pass needs only a name; checks keep insertion
        /// order, and duplicate names are stored as separate entries.
        /// </summary>
        public void AddPass(string name, string details = "")
        {
            checks.Add(new AppLeakCheckResult { name = name, passed = true, details = details });
        }

        /// <summary>
        /// Unlike AddPass, a failure must state its details.
        /// </summary>
        public void AddFailure(string name, string details)
        {
            checks.Add(new AppLeakCheckResult { name = name, passed = false, details = details });
        }

        /// <summary>
        /// Recomputes from scratch on each call, so calling it again after more checks are added
        /// gives a fresh count rather than a running total.
        /// </summary>
        public void FinalizeResult()
        {
            // Reset first so repeated calls do not add onto an earlier count.
            failureCount = 0;
            foreach (var check in checks)
            {
                if (!check.passed) failureCount++;
            }
            // With no checks recorded, failureCount stays 0 and the report counts as a success.
            success = failureCount == 0;
        }
    }

    /// <summary>
    /// One named pass or fail entry; the list in AppLeakReport keeps them in the order they were
    /// added.
    /// </summary>
    [Serializable]
    public class AppLeakCheckResult
    {
        public string name;
        public bool passed;
        public string details;
    }

    /// <summary>
    /// Counts recorded once per run; the field names match the Delta fields of AppLeakCycleResult
    /// one for one.
    /// </summary>
    [Serializable]
    public class AppLeakBaseline
    {
        public int moduleComponents;
        public int nodeProjects;
        public int spoutSenders;
        public int syphonServers;
        public int webViewPrefabs;
        public int runtimeInstances;
    }

    /// <summary>
    /// Outcome of one test cycle; each Delta field pairs with the same-named count in
    /// AppLeakBaseline.
    /// </summary>
    [Serializable]
    public class AppLeakCycleResult
    {
        public int cycle;
        /// <summary>
        /// Records whether the cycle was signalled; the script emits DoneMarker only after run has
        /// completed every step.
        /// </summary>
        public bool signalled;
        /// <summary>
        /// Stored apart from registryCount, so both the flag and the count appear in the serialized
        /// report.
        /// </summary>
        public bool registryEmpty;
        public int registryCount;
        public int moduleComponentsDelta;
        public int nodeProjectsDelta;
        public int spoutSendersDelta;
        public int syphonServersDelta;
        public int webViewPrefabsDelta;
        public int runtimeInstancesDelta;
    }
}
