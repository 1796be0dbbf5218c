/*
 * When the command line has the exact argument "--run-ci-checks", a runner that survives scene
 * loads is created before the first scene loads. After 120 frames it runs the edition, release
 * manifest, build version, license and basic-system checks in one frame, then saves a screenshot
 * and writes every entry to ci-report.json. It then quits with exit code 1 if any entry failed and
 * 0 otherwise. All checks append to one CIReport whose failCount alone decides the exit code.
 * Expected values come from optional arguments, and a comparison runs only when its expected value
 * is non-empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using SymeVex.License;
using SymeVex.Serialize;

namespace SymeVex.CI
{
    /// <summary>
    /// CIモードで起動時にチェックを実行し、結果をJSONで出力する
    /// --run-ci-checks フラグで有効化
    /// </summary>
    public class CICheckRunner : MonoBehaviour
    {
        /// <summary>
        /// Set only in CheckCIArgs and never cleared in this class, so once true it stays true for
        /// the rest of the session.
        /// </summary>
        private static bool _isCIMode;
        public static bool IsCIMode => _isCIMode;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void CheckCIArgs()
        {
            // コマンドライン引数に "--run-ci-checks" があるかチェック
            string[] args = Environment.GetCommandLineArgs();

            // Exact, case-sensitive match, so an argument such as "--run-ci-checks=1" does not
            // enable CI mode.
            foreach (string arg in args)
            {
                if (arg == "--run-ci-checks")
                {
                    _isCIMode = true;
                    Debug.Log("[CI] CI mode detected, will run checks after startup");
                    break;
                }
            }

            if (_isCIMode)
            {
                // The cache key is deleted before any scene loads, so any read of that PlayerPrefs
                // key later in this run finds nothing.
                if (HasArg("--ci-reset-license-cache"))
                {
                    PlayerPrefs.DeleteKey(LicenseCacheKey);
                    PlayerPrefs.Save();
                    Debug.Log("[CI] License cache cleared for deterministic CI run");
                }

                // DontDestroyOnLoad keeps the runner alive through scene loads, which the
                // multi-frame coroutine needs.
                GameObject obj = new GameObject("[CICheckRunner]");
                DontDestroyOnLoad(obj);
                obj.AddComponent<CICheckRunner>();
            }
        }

        private string _outputPath;
        private string _expectedBuildId;  // CI入力のBuildId（検証用）
        private string _expectedEdition;  // CI入力のEdition（検証用）
        private string _expectedBuildNum; // CI入力のBuildNum（検証用）
        private string _expectedVersion;  // CI入力のVersion（検証用）
        private CIReport _report;

        void Start()
        {
            // 出力パスを設定（コマンドライン引数から取得可能）
            _outputPath = GetArgValue("--ci-output", Application.dataPath + "/../ci-output");
            // Each expected value is null when its argument is absent; every match check below is
            // skipped for a null or empty value, so a run without them records mostly Info
            // entries.
            _expectedBuildId = GetArgValue("--expected-build-id", null);
            _expectedEdition = GetArgValue("--expected-edition", null);
            _expectedBuildNum = GetArgValue("--expected-build-num", null);
            _expectedVersion = GetArgValue("--expected-version", null);

            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // already exists; the screenshot and report are written here later.
            Directory.CreateDirectory(_outputPath);
            _report = new CIReport();

            Debug.Log($"[CI] Starting CI checks, output: {_outputPath}");

            // 初期化が完了するまで待機してからチェック実行
            StartCoroutine(RunChecksAfterStartup());
        }

        /// <summary>
        /// 起動完了後にチェックを実行
        /// </summary>
        IEnumerator RunChecksAfterStartup()
        {
            // 初期化完了を待機（120フレーム待つ）
            Debug.Log("[CI] Waiting for initialization...");
            // The wait counts frames, not time, so on a slow machine 120 frames can take much
            // longer than on a fast one.
            for (int i = 0; i < 120; i++)
            {
                yield return null;
            }

            Debug.Log("[CI] Initialization wait complete, running checks...");

            // チェック実行
            CheckEdition();
            // These checks run synchronously in this order, and each one appends to _report, so
            // the entry order in the JSON follows this sequence.
            CheckReleaseManifest();
            CheckAppBuildVersion();
            CheckLicense();
            CheckBasicSystems();

            // 追加の待機（画面が安定するまで）
            yield return new WaitForSeconds(1.0f);
            // Yielding the nested enumerator runs the screenshot coroutine to completion before
            // the report is written, so its entry is included.
            yield return CaptureScreenshot();

            // 結果をJSONで出力
            WriteReport();

            // FailureCount counts only Fail entries; Info entries never affect the exit code.
            Debug.Log($"[CI] All checks complete. Failures: {_report.FailureCount}");

            // アプリケーション終了（失敗があれば非ゼロ終了）
            Application.Quit(_report.FailureCount > 0 ? 1 : 0);
        }

        void CheckEdition()
        {
            string editionStr = LicenseManager.Edition.ToString();
            _report.Add("Edition", editionStr, CICheckStatus.Info);
            Debug.Log($"[CI] Edition: {editionStr}");

            if (!string.IsNullOrEmpty(_expectedEdition))
            {
                _report.Add("Edition.Expected", _expectedEdition, CICheckStatus.Info);
                // Plain string equality with the enum's name, so an expected value that differs
                // only in letter case is reported as Fail.
                bool matches = editionStr == _expectedEdition;
                _report.Add("Edition.Match",
                    matches ? "OK" : $"Expected {_expectedEdition}, got {editionStr}",
                    matches ? CICheckStatus.Pass : CICheckStatus.Fail);
            }
        }

        void CheckReleaseManifest()
        {
            const string ReleaseManifestFileName = "release-manifest.json";
            string manifestPath = Path.Combine(Application.streamingAssetsPath, ReleaseManifestFileName);
            // The path is recorded before the existence check, so a Missing result still shows
            // where the file was looked for.
            _report.Add("ReleaseManifest.Path", manifestPath, CICheckStatus.Info);

            if (!File.Exists(manifestPath))
            {
                _report.Add("ReleaseManifest", "Missing", CICheckStatus.Fail);
                return;
            }

            // Read or parse exceptions fall through to the catch and become one Fail entry
            // carrying the exception message.
            try
            {
                string json = File.ReadAllText(manifestPath);
                ReleaseManifest manifest = JsonUtility.FromJson<ReleaseManifest>(json);
                if (manifest == null)
                {
                    _report.Add("ReleaseManifest", "Invalid JSON", CICheckStatus.Fail);
                    return;
                }

                // Fields absent from the JSON stay null and are still added as Info entries with a
                // null value.
                _report.Add("Manifest.BuildId", manifest.buildId, CICheckStatus.Info);
                _report.Add("Manifest.Version", manifest.version, CICheckStatus.Info);
                _report.Add("Manifest.BuildNum", manifest.buildNum, CICheckStatus.Info);
                _report.Add("Manifest.CommitSha", manifest.commitSha, CICheckStatus.Info);
                _report.Add("Manifest.Platform", manifest.platform, CICheckStatus.Info);
                _report.Add("Manifest.Edition", manifest.edition, CICheckStatus.Info);

                if (!string.IsNullOrEmpty(_expectedBuildId))
                {
                    bool buildMatch = manifest.buildId == _expectedBuildId;
                    _report.Add("BuildId.Match",
                        buildMatch ? "OK" : $"Expected {_expectedBuildId}, got {manifest.buildId}",
                        buildMatch ? CICheckStatus.Pass : CICheckStatus.Fail);
                }

                // The same _expectedEdition is also checked in CheckEdition, so one wrong edition
                // can yield two Fail entries.
                if (!string.IsNullOrEmpty(_expectedEdition))
                {
                    bool editionMatch = manifest.edition == _expectedEdition;
                    _report.Add("Manifest.Edition.Match",
                        editionMatch ? "OK" : $"Expected {_expectedEdition}, got {manifest.edition}",
                        editionMatch ? CICheckStatus.Pass : CICheckStatus.Fail);
                }
            }
            catch (Exception ex)
            {
                _report.Add("ReleaseManifest", ex.Message, CICheckStatus.Fail);
            }
        }

        void CheckAppBuildVersion()
        {
            // Passing true makes the search include inactive objects.
            BuildVersionChecker checker = FindObjectOfType<BuildVersionChecker>(true);
            if (checker == null)
            {
                // A missing checker is Fail only when a version or build number was expected; an
                // expected build ID alone leaves it Info.
                var missingStatus = string.IsNullOrEmpty(_expectedBuildNum) && string.IsNullOrEmpty(_expectedVersion)
                    ? CICheckStatus.Info
                    : CICheckStatus.Fail;
                _report.Add("AppBuildVersion", "BuildVersionChecker not found", missingStatus);
                return;
            }

            BuildVersionData assets = checker.currentVersionData;
            _report.Add("AppBuildVersion.Version", assets.version, CICheckStatus.Info);
            _report.Add("AppBuildVersion.BuildNum", assets.buildNum.ToString(), CICheckStatus.Info);
            _report.Add("AppBuildVersion.BuildID", assets.buildID, CICheckStatus.Info);

            if (!string.IsNullOrEmpty(_expectedVersion))
            {
                bool versionMatch = assets.version == _expectedVersion;
                _report.Add("AppBuildVersion.Version.Match",
                    versionMatch ? "OK" : $"Expected {_expectedVersion}, got {assets.version}",
                    versionMatch ? CICheckStatus.Pass : CICheckStatus.Fail);
            }

            if (!string.IsNullOrEmpty(_expectedBuildNum))
            {
                // The build number is compared as text, so an argument of "007" does not match a
                // value that prints as "7".
                string actualBuildNum = assets.buildNum.ToString();
                bool buildNumMatch = actualBuildNum == _expectedBuildNum;
                _report.Add("AppBuildVersion.BuildNum.Match",
                    buildNumMatch ? "OK" : $"Expected {_expectedBuildNum}, got {actualBuildNum}",
                    buildNumMatch ? CICheckStatus.Pass : CICheckStatus.Fail);
            }

            if (!string.IsNullOrEmpty(_expectedBuildId))
            {
                bool buildIdMatch = assets.buildID == _expectedBuildId;
                _report.Add("AppBuildVersion.BuildID.Match",
                    buildIdMatch ? "OK" : $"Expected {_expectedBuildId}, got {assets.buildID}",
                    buildIdMatch ? CICheckStatus.Pass : CICheckStatus.Fail);
            }
        }

        void CheckLicense()
        {
            LicenseManager lm = LicenseManager.Instance;
            // Without an instance only this single Fail is recorded and none of the
            // edition-specific license checks run.
            if (lm == null)
            {
                _report.Add("LicenseManager", "Instance not found", CICheckStatus.Fail);
                return;
            }

            _report.Add("LicenseManager.CurrentLicense", lm.CurrentLicense.ToString(), CICheckStatus.Info);
            _report.Add("LicenseManager.IsFullVersion", lm.IsFullVersion.ToString(), CICheckStatus.Info);

            // Enterprise Editionではライセンスがロックされ、Studioとして起動することを確認
            if (LicenseManager.IsEnterpriseEdition)
            {
                bool isStudio = lm.CurrentLicense == LicenseType.Studio;
                _report.Add("License.EnterpriseCheck",
                    isStudio ? "OK" : $"Expected Studio, got {lm.CurrentLicense}",
                    isStudio ? CICheckStatus.Pass : CICheckStatus.Fail);
            }
            // Standard Editionではライセンスがロックされ、Standardとして起動することを確認
            else if (LicenseManager.IsStandardEdition)
            {
                bool isStandard = lm.CurrentLicense == LicenseType.Standard;
                _report.Add("License.StandardCheck",
                    isStandard ? "OK" : "MISMATCH",
                    isStandard ? CICheckStatus.Pass : CICheckStatus.Fail);
            }
            else if (_expectedEdition == "Online")
            {
                bool startsDemo = lm.CurrentLicense == LicenseType.Demo;
                _report.Add("License.OnlineStartsAsDemo",
                    startsDemo ? "OK" : $"Expected Demo, got {lm.CurrentLicense}",
                    startsDemo ? CICheckStatus.Pass : CICheckStatus.Fail);
            }
        }

        void CheckBasicSystems()
        {
            // 画面サイズ
            _report.Add("Screen.Resolution", $"{Screen.width}x{Screen.height}", CICheckStatus.Info);

            // FrameRate
            _report.Add("Application.targetFrameRate", Application.targetFrameRate.ToString(), CICheckStatus.Info);

            // プラットフォーム
            _report.Add("Platform", Application.platform.ToString(), CICheckStatus.Info);
            _report.Add("UnityVersion", Application.unityVersion, CICheckStatus.Info);
            _report.Add("AppVersion", Application.version, CICheckStatus.Info);

            // GPU情報
            _report.Add("GPU", SystemInfo.graphicsDeviceName, CICheckStatus.Info);
            _report.Add("GraphicsAPI", SystemInfo.graphicsDeviceType.ToString(), CICheckStatus.Info);

            // 最小限のGameObject生成テスト
            try
            {
                // Destroy is deferred, so only object creation is exercised; a thrown exception
                // becomes a Fail entry.
                var testObj = new GameObject("CI_Test");
                Destroy(testObj);
                _report.Add("GameObject.Create", "OK", CICheckStatus.Pass);
            }
            catch (Exception ex)
            {
                _report.Add("GameObject.Create", ex.Message, CICheckStatus.Fail);
            }
        }

        IEnumerator CaptureScreenshot()
        {
            string screenshotPath = Path.Combine(_outputPath, "ci-screenshot.png");

            // Waiting for end of frame lets ReadPixels read a fully rendered frame instead of one
            // still being drawn.
            yield return new WaitForEndOfFrame();

            try
            {
                // Math.Max keeps the texture at least 1x1 when Screen reports a zero size.
                int width = Math.Max(1, Screen.width);
                int height = Math.Max(1, Screen.height);
                Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                tex.Apply();

                byte[] bytes = tex.EncodeToPNG();
                File.WriteAllBytes(screenshotPath, bytes);
                Destroy(tex);

                _report.Add("Screenshot", $"{width}x{height}", CICheckStatus.Info);
                Debug.Log($"[CI] Screenshot saved: {screenshotPath} ({width}x{height})");
            }
            catch (Exception ex)
            {
                _report.Add("Screenshot", ex.Message, CICheckStatus.Fail);
                Debug.LogError($"[CI] Screenshot failed: {ex}");
            }
        }

        void WriteReport()
        {
            // The second argument pretty-prints the JSON, and passCount and failCount are written
            // next to the entries.
            string json = JsonUtility.ToJson(_report, true);
            string reportPath = Path.Combine(_outputPath, "ci-report.json");
            File.WriteAllText(reportPath, json);
            Debug.Log($"[CI] Report written: {reportPath}");

            // コンソールにも出力
            Debug.Log(json);
        }

        /// <summary>
        /// コマンドライン引数から値を取得（Editorとビルド両方で動作）
        /// </summary>
        public static string GetArgValue(string key, string defaultValue)
        {
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops before the last argument, so a key given last returns the default;
            // the first match wins, and the next token is returned as is, e.g. "--ci-output
            // --expected-edition" yields "--expected-edition" as the path.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == key)
                {
                    return args[i + 1];
                }
            }
            return defaultValue;
        }

        private static bool HasArg(string key)
        {
            string[] args = Environment.GetCommandLineArgs();
            foreach (string arg in args)
            {
                if (arg == key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// PlayerPrefs key removed by the --ci-reset-license-cache option.
        /// </summary>
        private const string LicenseCacheKey = "SymeVex_License";
    }

    [Serializable]
    public class CIReport
    {
        public string timestamp;
        public int passCount;
        public int failCount;
        public List<CICheckEntry> checks = new List<CICheckEntry>();

        public int FailureCount => failCount;

        public CIReport()
        {
            // The timestamp is taken when the report is constructed in Start, not when it is
            // written.
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        public void Add(string name, string value, CICheckStatus status)
        {
            // The status enum is stored by name, because JsonUtility would otherwise write enum
            // values as numbers.
            checks.Add(new CICheckEntry { name = name, value = value, status = status.ToString() });
            // Info entries change neither counter.
            if (status == CICheckStatus.Pass) passCount++;
            if (status == CICheckStatus.Fail) failCount++;
        }
    }

    [Serializable]
    public class CICheckEntry
    {
        public string name;
        public string value;
        public string status; // "Pass", "Fail", "Info"
    }

    [Serializable]
    public class ReleaseManifest
    {
        /// <summary>
        /// JsonUtility maps JSON keys to these field names exactly; createdAt is parsed but not
        /// added to the report.
        /// </summary>
        public string version;
        public string buildNum;
        public string buildId;
        public string commitSha;
        public string platform;
        public string edition;
        public string createdAt;
    }
}
