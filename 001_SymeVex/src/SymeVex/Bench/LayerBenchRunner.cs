using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using SymeVex.CI;
using SymeVex.Layer;
using SymeVex.Content;

namespace SymeVex.Bench
{
    /// <summary>
    /// レイヤー合成パフォーマンスの計測ベンチ
    ///
    /// バリアント:
    ///   baseline … レイヤー0（master映像のみ）
    ///   identity … N枚のベンチレイヤー＋identityトランスフォーム
    ///   transform… 同N枚を回転・拡大・矩形マスク付きトランスフォーム
    ///   group1/2 … 全ベンチレイヤーを1層/2層のグループレイヤーで包んだ比較
    ///
    /// 起動方法（コマンドライン引数）:
    ///   --run-layer-bench
    ///   --bench-output &lt;出力先&gt;
    ///
    /// 任意オプション:
    ///   --bench-counts 1,2,4,8,16,32,64
    ///   --bench-warmup 60 / --bench-sample 300
    ///   --bench-master-res 3840x2160      マスター解像度上書き
    /// </summary>
    public class LayerBenchRunner : MonoBehaviour
    {
        [Serializable]
        public class BenchConfig
        {
            public string outputPath;                 // 空ならdefaultOutputPath
            public string countsCsv = "1,2,4,8,16,32,64";
            public int warmupFrames = 60;
            public int sampleFrames = 300;
            public string masterRes = "";             // 例 "3840x2160"
        }

        [Serializable]
        private class BenchMeta
        {
            public string timestamp;
            public string gpuName;
            public string graphicsApi;
            public string os;
            public string unityVersion;
            public string appVersion;
            public bool isEditor;
            public string layerPipeline;
            public int masterWidth;
            public int masterHeight;
            public int warmupFrames;
            public int sampleFrames;
            public string layerCounts;

            /// <summary>GPUフレーム時間が1度でも取れた印</summary>
            public bool gpuTimingObserved;
        }

        /// <summary>
        /// ドメインリロードが無効な環境でも再実行時に正しく起動できるよう、
        /// ベンチ実行中フラグをここでリセットする
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { isBenchMode = false; }

        /// <summary>
        /// ベンチ実行中フラグ
        /// </summary>
        public static bool IsBenchMode { get { return isBenchMode; } }
        private static bool isBenchMode = false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void CheckBenchArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            bool found = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Exact match only: an argument such as "--run-layer-bench=1" does not enable the
                // bench.
                if (args[i] == "--run-layer-bench")
                {
                    found = true;
                    break;
                }
            }
            if (!found) return;

            BenchConfig config = new BenchConfig();
            // Values come from CICheckRunner.GetArgValue, which takes the token right after the
            // key, so a key given as the last argument falls back to the default.
            config.outputPath = CICheckRunner.GetArgValue("--bench-output", DefaultOutputPath());
            config.countsCsv = CICheckRunner.GetArgValue("--bench-counts", config.countsCsv);
            config.warmupFrames = ParseIntArg("--bench-warmup", config.warmupFrames);
            config.sampleFrames = ParseIntArg("--bench-sample", config.sampleFrames);
            config.masterRes = CICheckRunner.GetArgValue("--bench-master-res", "");

            UnityEngine.Debug.Log("[Bench] CLI引数からレイヤーベンチを起動します");
            // Passing false makes FinishBench call Application.Quit, so a command-line run always
            // exits when it finishes.
            Launch(config, false);
        }

        /// <summary>
        /// ベンチ用のGameObjectを生成して計測を開始する入口
        /// </summary>
        public static void Launch(BenchConfig benchConfig, bool stopPlayModeWhenDone)
        {
            // A second Launch while a run is active is ignored, so there is only ever one runner
            // and one set of output files.
            if (isBenchMode)
            {
                UnityEngine.Debug.LogWarning("[Bench] 既にベンチ実行中のため二重起動をスキップしました");
                return;
            }

            // The flag is cleared only in OnDestroy or by ResetStatics, so a runner that is never
            // destroyed keeps it set for the rest of the session.
            isBenchMode = true;

            GameObject obj = new GameObject("[LayerBenchRunner]");
            // The runner has to survive scene loads, because the coroutine goes on across many
            // frames.
            DontDestroyOnLoad(obj);
            LayerBenchRunner runner = obj.AddComponent<LayerBenchRunner>();
            runner.config = benchConfig;
            runner.stopPlayModeWhenDone = stopPlayModeWhenDone;
        }

        public static string DefaultOutputPath()
        {
            return Path.GetFullPath(Path.Combine(Application.dataPath, "../bench-output"));
        }

        private BenchConfig config;
        private bool stopPlayModeWhenDone;

        private int[] layerCounts;
        private LayerFactory layerFactory;
        private LayerStructureManager structureManager;
        private MasterOutput masterOutput;

        private readonly List<LayerAbstract> benchLayers = new List<LayerAbstract>();
        private readonly List<string> csvRows = new List<string>();

        /// <summary>
        /// FrameTimingManager.GetLatestTimings 用のバッファ
        /// </summary>
        private readonly FrameTiming[] timingBuffer = new FrameTiming[1];
        private bool gpuTimingObserved;

        private ImageContent benchImageContent;

        private void Start()
        {
            // An empty outputPath from a caller of Launch falls back to the same default folder as
            // the command line.
            if (string.IsNullOrEmpty(config.outputPath))
            {
                config.outputPath = DefaultOutputPath();
            }

            layerCounts = ParseCounts(config.countsCsv);
            Directory.CreateDirectory(config.outputPath);

            UnityEngine.Debug.Log($"[Bench] 出力先: {config.outputPath} / counts: {string.Join(",", layerCounts)} / warmup: {config.warmupFrames}f / sample: {config.sampleFrames}f");

            StartCoroutine(RunBench());
        }

        private IEnumerator RunBench()
        {
            UnityEngine.Debug.Log("[Bench] 初期化待機中...");
            // Gives the scene 120 frames to build its managers before they are looked up; a
            // shorter wait can make the lookups below fail.
            for (int i = 0; i < 120; i++)
            {
                yield return null;
            }

            layerFactory = FindObjectOfType<LayerFactory>();
            structureManager = FindObjectOfType<LayerStructureManager>();
            masterOutput = FindObjectOfType<MasterOutput>();
            LayerDeleter deleter = FindObjectOfType<LayerDeleter>();

            if (layerFactory == null || structureManager == null || masterOutput == null || deleter == null)
            {
                UnityEngine.Debug.LogError($"[Bench] シーン参照の解決に失敗: factory={layerFactory} structure={structureManager} master={masterOutput} deleter={deleter}");
                // Exit code 1 marks a scene that did not resolve, apart from the 0 of a finished
                // run.
                FinishBench(1);
                yield break;
            }

            // オートロード等で既存レイヤーがあれば削除（計測の純度確保）
            int existingCount = structureManager.LayerTree.Count;
            // Deletes index 0 until the tree is empty, which assumes that DeleteLayer takes the
            // layer out of LayerTree; otherwise this loop never ends.
            while (structureManager.LayerTree.Count > 0)
            {
                deleter.DeleteLayer(structureManager.LayerTree[0]);
            }
            if (existingCount > 0)
            {
                UnityEngine.Debug.Log($"[Bench] オートロード済みレイヤー {existingCount} 本を削除しました（計測の純度確保）");
                // Waits a few frames so the deletions settle before the resolution is changed or
                // timing starts.
                for (int i = 0; i < 5; i++) yield return null;
            }

            if (!string.IsNullOrEmpty(config.masterRes))
            {
                // Only a lowercase 'x' splits, so "3840X2160" or "3840x2160x1" is rejected with a
                // warning and the current resolution is kept.
                string[] wh = config.masterRes.Split('x', StringSplitOptions.None);
                int w, h;
                if (wh.Length == 2 && int.TryParse(wh[0], out w) && int.TryParse(wh[1], out h))
                {
                    masterOutput.SetMasterResolution(w, h);
                    UnityEngine.Debug.Log($"[Bench] マスター解像度を上書き: {w}x{h}");
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[Bench] masterRes の形式が不正です（例: 3840x2160）: {config.masterRes}");
                }
            }

            // Turning off vsync and the frame cap lets frame times show rendering cost rather than
            // the display refresh interval.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            PrepareBenchImage();

            // --- baseline: レイヤー0（master映像のみ＝オーバーレイ追加0） ---
            yield return RunSample("baseline", 0);

            // --- identity / transform: 枚数ラダー ---
            foreach (int count in layerCounts)
            {
                // Counts are sorted ascending, so each step only adds layers; a count of 8 after 4
                // spawns 4 more and keeps the first 4.
                while (benchLayers.Count < count)
                {
                    SpawnBenchLayer();
                }

                foreach (LayerAbstract layer in benchLayers)
                {
                    ApplyIdentity(layer);
                }
                yield return RunSample("identity", count);

                foreach (LayerAbstract layer in benchLayers)
                {
                    ApplyTransformed(layer);
                }
                yield return RunSample("transform", count);

                // Resets to identity so the next count's identity sample starts with no leftover
                // transform.
                foreach (LayerAbstract layer in benchLayers)
                {
                    ApplyIdentity(layer);
                }
            }

            // --- group比較（全ベンチレイヤーをグループで包む） ---
            LayerAbstract group1 = SpawnBenchGroup();
            foreach (LayerAbstract layer in benchLayers)
            {
                // TryAddChild results are not checked, so group1 may hold fewer layers than the
                // count written in its row.
                structureManager.TryAddChild(layer, group1);
            }
            yield return RunSample("group1", benchLayers.Count);

            LayerAbstract group2 = SpawnBenchGroup();
            // Nesting group1 inside group2 gives two group levels over the same layers.
            structureManager.TryAddChild(group1, group2);
            yield return RunSample("group2", benchLayers.Count);

            WriteResults();
            UnityEngine.Debug.Log("[Bench] 全計測完了");
            // Results are written only on this path; an early exit or failure writes no CSV.
            FinishBench(0);
        }

        private void OnDestroy()
        {
            isBenchMode = false;
        }

        private void FinishBench(int exitCode)
        {
            // An editor run that asked to stop play mode gets no Quit here; play mode is stopped
            // and the runner is destroyed instead.
            if (!stopPlayModeWhenDone)
            {
                // バッチモード（-quit）/ビルド実行
                Application.Quit(exitCode);
            }
            else
            {
#if UNITY_EDITOR
                UnityEditor.EditorApplication.isPlaying = false;
#endif
                Destroy(gameObject);
            }
        }

        private void PrepareBenchImage()
        {
            const int width = 1920;
            const int height = 1080;

            Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, false);
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Perlin noise in the blue channel together with gradients in red and green
                    // stops the texture from being uniform.
                    float n = Mathf.PerlinNoise(x * 0.013f, y * 0.013f);
                    // The gradients run 0..254: at x = 1919, 1919*255/1920 = 254.
                    pixels[y * width + x] = new Color32((byte)(x * 255 / width), (byte)(y * 255 / height), (byte)(n * 255), 255);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();

            string pngPath = Path.Combine(config.outputPath, "bench-source.png");
            // The image is written to disk because the content is loaded by file path, not from
            // the texture.
            File.WriteAllBytes(pngPath, tex.EncodeToPNG());
            // The texture is only needed for encoding, so it is freed right away.
            Destroy(tex);

            benchImageContent = new ImageContent();
            benchImageContent.filePath = pngPath;
            benchImageContent.contentType = ContentType.Image;
            benchImageContent.uniqueName = "";

            UnityEngine.Debug.Log($"[Bench] ベンチ画像を生成: {pngPath}");
        }

        private void SpawnBenchLayer()
        {
            SymeVex.Layer.Layer.LayerData layerData = layerFactory.CreateNewLayer();
            // The layer is looked up again by guid, since CreateNewLayer returns data rather than
            // the live layer.
            LayerAbstract layer = structureManager.FindLayerFromID(layerData.guid);
            layer.SetOpacity(1.0f);
            layer.TryRenderContent(benchImageContent);
            benchLayers.Add(layer);
        }

        private LayerAbstract SpawnBenchGroup()
        {
            GroupLayer.GroupLayerData groupData = layerFactory.CreateNewGroupLayer();
            LayerAbstract group = structureManager.FindLayerFromID(groupData.guid);
            group.SetOpacity(1.0f);
            return group;
        }

        private void ApplyIdentity(LayerAbstract layer)
        {
            layer.SetPosition(Vector3.zero);
            layer.SetRotation(Vector3.zero);
            layer.SetScale(Vector2.one);
            layer.SetRectMaskPadding(Vector4.zero);
            layer.SetRectMaskSoftness(Vector2Int.zero);
        }

        private void ApplyTransformed(LayerAbstract layer)
        {
            // The fixed offset, 12° rotation, 1.15 scale and a soft mask are meant to exercise
            // each transform path together.
            layer.SetPosition(new Vector3(37f, 21f, 0f));
            layer.SetRotation(new Vector3(0f, 0f, 12f));
            layer.SetScale(new Vector2(1.15f, 1.15f));
            layer.SetRectMaskPadding(new Vector4(64f, 36f, 64f, 36f));
            layer.SetRectMaskSoftness(new Vector2Int(24, 24));
        }

        private IEnumerator RunSample(string variant, int layerCount)
        {
            // Warm-up frames are dropped so that work from the change just made does not skew the
            // samples.
            for (int i = 0; i < config.warmupFrames; i++)
            {
                yield return null;
            }

            List<double> cpuSamples = new List<double>(config.sampleFrames);
            List<double> gpuSamples = new List<double>(config.sampleFrames);

            for (int i = 0; i < config.sampleFrames; i++)
            {
                // Sampling after the yield means each delta covers one full frame rendered under
                // the current variant.
                yield return null;

                cpuSamples.Add(Time.unscaledDeltaTime * 1000.0);

                // Timings must be captured each frame before GetLatestTimings can return data.
                FrameTimingManager.CaptureFrameTimings();
                uint got = FrameTimingManager.GetLatestTimings(1, timingBuffer);
                if (got >= 1)
                {
                    double gpuMs = timingBuffer[0].gpuFrameTime;
                    // A zero GPU time counts as unavailable and is left out, so GPU stats may use
                    // fewer frames than the frame count in the row.
                    if (gpuMs > 0.0)
                    {
                        gpuSamples.Add(gpuMs);
                        gpuTimingObserved = true;
                    }
                }
            }

            Stats cpu = ComputeStats(cpuSamples);
            Stats gpu = ComputeStats(gpuSamples);
            // FPS comes from the CPU median: a median of 16.667 ms gives 60.0.
            double fps = cpu.median > 0.0 ? 1000.0 / cpu.median : 0.0;

            csvRows.Add(string.Join(",",
                variant,
                layerCount.ToString(CultureInfo.InvariantCulture),
                masterOutput.MasterResolutionX.ToString(CultureInfo.InvariantCulture),
                masterOutput.MasterResolutionY.ToString(CultureInfo.InvariantCulture),
                cpuSamples.Count.ToString(CultureInfo.InvariantCulture),
                Fmt(cpu.mean), Fmt(cpu.median), Fmt(cpu.p95),
                Fmt(gpu.mean), Fmt(gpu.median), Fmt(gpu.p95),
                Fmt(fps)));

            UnityEngine.Debug.Log($"[Bench] {variant} x{layerCount}: CPU median {cpu.median:F2}ms / GPU median {gpu.median:F2}ms / {fps:F0}fps");
        }

        private struct Stats
        {
            public double mean;
            public double median;
            public double p95;
        }

        private static Stats ComputeStats(List<double> samples)
        {
            Stats stats = new Stats();
            // With no samples the stats are NaN, which Fmt writes as "NaN" in the CSV.
            if (samples.Count == 0)
            {
                stats.mean = stats.median = stats.p95 = double.NaN;
                return stats;
            }

            List<double> sorted = samples.OrderBy(v => v).ToList();
            stats.mean = sorted.Average();
            // Upper median: with 4 samples this is sorted[2], not the mean of the middle two.
            stats.median = sorted[sorted.Count / 2];
            // Nearest-rank p95: 300 samples give ceil(285)-1 = index 284; one sample gives index
            // 0.
            int p95Index = Mathf.Clamp(Mathf.CeilToInt(sorted.Count * 0.95f) - 1, 0, sorted.Count - 1);
            stats.p95 = sorted[p95Index];
            return stats;
        }

        private static string Fmt(double value)
        {
            // Invariant culture keeps '.' as the decimal point so the commas in the CSV stay
            // unambiguous.
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        private void WriteResults()
        {
            string csvPath = Path.Combine(config.outputPath, "bench-result.csv");
            string header = "variant,layerCount,masterW,masterH,frames,cpuMsMean,cpuMsMedian,cpuMsP95,gpuMsMean,gpuMsMedian,gpuMsP95,fpsMedian";
            File.WriteAllLines(csvPath, Enumerable.Repeat(header, 1).Concat(csvRows));
            UnityEngine.Debug.Log($"[Bench] CSV出力: {csvPath}");

            BenchMeta meta = new BenchMeta();
            meta.timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            meta.gpuName = SystemInfo.graphicsDeviceName;
            meta.graphicsApi = SystemInfo.graphicsDeviceType.ToString();
            meta.os = SystemInfo.operatingSystem;
            meta.unityVersion = Application.unityVersion;
            meta.appVersion = Application.version;
            meta.isEditor = Application.isEditor;
            meta.layerPipeline = LayerCompositor.EnabledPref ? "compositor" : "camera";
            meta.masterWidth = masterOutput.MasterResolutionX;
            meta.masterHeight = masterOutput.MasterResolutionY;
            meta.warmupFrames = config.warmupFrames;
            meta.sampleFrames = config.sampleFrames;
            meta.layerCounts = string.Join(",", layerCounts);
            meta.gpuTimingObserved = gpuTimingObserved;

            string metaPath = Path.Combine(config.outputPath, "bench-meta.json");
            File.WriteAllText(metaPath, JsonUtility.ToJson(meta, true));
            UnityEngine.Debug.Log($"[Bench] メタ情報出力: {metaPath}");
        }

        private static int ParseIntArg(string key, int defaultValue)
        {
            string raw = CICheckRunner.GetArgValue(key, null);
            if (string.IsNullOrEmpty(raw)) return defaultValue;

            int value;
            // Zero and negative values are rejected, so warm-up and sample counts are always at
            // least 1.
            if (int.TryParse(raw, out value) && value > 0) return value;

            UnityEngine.Debug.LogWarning($"[Bench] {key} の値が不正です（正の整数のみ）: {raw} → 既定値 {defaultValue} を使用");
            return defaultValue;
        }

        private static int[] ParseCounts(string raw)
        {
            List<int> result = new List<int>();
            foreach (string token in raw.Split(',', StringSplitOptions.None))
            {
                int value;
                if (int.TryParse(token.Trim(), out value) && value > 0)
                {
                    result.Add(value);
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[Bench] countsの要素をスキップ: {token}");
                }
            }
            // If every token is invalid, a single count of 8 is used so the ladder still runs.
            if (result.Count == 0) result.Add(8);
            // Sorting is needed because the spawn loop only ever adds layers; duplicates remain
            // and give repeated rows.
            result.Sort();
            return result.ToArray();
        }
    }
}
