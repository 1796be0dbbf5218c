/*
 * Loads the shader-effect content at startup and keeps it current while running. The first
 * instance becomes the static singleton, and any later one destroys its GameObject. Start
 * registers database entries (when auto-register is set), generator shaders, group presets and
 * custom nodes. It then starts folder watching, creates the shader node library and hooks it to
 * package changes. Each Update pulls shared custom node changes, performs any pending rescan and
 * hot-reloads loaded ShaderFxModules whose bundle contents changed on disk. Only the singleton
 * tears the watcher and library down in OnDestroy.
 */
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// FxShaderの静的データ（ShaderSymbol 等）を初期化時に App 層 Manager へ登録する MonoBehaviour。
    ///
    /// 登録方式:
    ///   - Database SO への〈中身〉直書き: SymeVex 同梱分（Bundled/）
    ///   - GeneratorShaderLibrary: 生成パッケージで供給された shader。
    ///     Database へは流さず Library から直接登録する
    /// </summary>
    public class FxShaderRegistry : MonoBehaviour
    {
        public static FxShaderRegistry instance;

        [Header("FxShader データベース")]
        [SerializeField] FxShaderDatabase database;

        /// <summary>SynapsePackages の shader ノードの Manager。</summary>
        ShaderNodeLibrary shaderNodes;

        void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        void Start()
        {
            // Database registration is opt-in through autoRegisterOnStart; the libraries below
            // register unconditionally.
            if (database != null && database.autoRegisterOnStart)
            {
                database.RegisterAll();
            }

            // 生成パッケージで供給された shader を登録する。Database へは流さず、
            // Library から直接登録する（CustomNodeLibrary と同じ流儀）。
            GeneratorShaderLibrary.RegisterAll();

            // グループプリセットを設定ファイルから登録
            GroupPresetLibrary.RegisterAll();

            // カスタムノードを設定ファイルから登録
            CustomNodeLibrary.RegisterAll();

            // 共有フォルダの監視を開始する（撤去は OnDestroy）
            CustomNodeSync.StartWatching();

            // SynapsePackages の shader ノードの Manager を初期化する
            shaderNodes = new ShaderNodeLibrary();
            // The handler is attached only after the library exists, and RescanShaderNodes uses ?.
            // so a call while it is null does nothing.
            shaderNodes.Initialize();
            // パッケージ変更時にノードを再スキャンする
            SymeVex.Content.SynapsePackageLibrary.PackagesChanged += RescanShaderNodes;
        }

        void RescanShaderNodes() => shaderNodes?.Rescan();

        void Update()
        {
            // 共有インスタンスの変更を、フレーム先頭で取り込む
            CustomNodeSync.Tick();

            // Until Start has created the library, only custom node sync runs here.
            if (shaderNodes == null) return;

            // 保留中の再スキャン要求があれば再スキャンする
            if (shaderNodes.ConsumePendingRescan())
            {
                shaderNodes.Rescan();
            }

            // 編集されたバンドルを参照するモジュールを再ロードする
            var dirtyBundles = shaderNodes.ConsumePendingReloads();
            // A null result skips reloading entirely.
            if (dirtyBundles != null) ReloadModulesForBundles(dirtyBundles);
        }

        /// <summary>
        /// 指定バンドル directory を参照している ShaderFxModule を再ロードする。
        /// ハッシュが変わったものだけ再ロードする。
        /// </summary>
        static void ReloadModulesForBundles(System.Collections.Generic.List<string> dirtyBundles)
        {
            // Scene modules are searched lazily, at most once per call, and only after some bundle
            // has hashed successfully or been found removed.
            ShaderFxModule[] modules = null;
            foreach (var bundleDir in dirtyBundles)
            {
                // A missing directory counts as a removed bundle: its hash stays null and reload
                // errors for it are not logged.
                bool bundleRemoved = !System.IO.Directory.Exists(bundleDir);
                string diskHash = null;
                if (!bundleRemoved)
                {
                    try
                    {
                        diskHash = ShaderFxModule.ComputeBundleHash(bundleDir);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogWarning($"[ShaderFx] Could not hash edited bundle '{bundleDir}': {e.Message}");
                        // A bundle that cannot be hashed is skipped for this call, and its modules
                        // keep what they loaded before.
                        continue;
                    }
                }

                // 変更が発生した時だけ候補モジュールを列挙する
                if (modules == null)
                {
                    modules = Object.FindObjectsByType<ShaderFxModule>(FindObjectsSortMode.None);
                }
                foreach (var module in modules)
                {
                    if (module == null) continue;
                    // Directory paths are compared case-insensitively, so "Fx/A" and "fx/a" match.
                    if (!System.String.Equals(
                            module.BundleDirectory, bundleDir,
                            System.StringComparison.OrdinalIgnoreCase)) continue;

                    // 中身が前回ロード時と同じなら再ロードしない
                    if (System.String.Equals(
                            module.BundleHash, diskHash,
                            System.StringComparison.Ordinal)) continue;

                    if (!module.TryLoadBundle(bundleDir, out string loadError))
                    {
                        // バンドルが削除された場合はエラーを出さない
                        if (!bundleRemoved)
                            Debug.LogError($"[ShaderFx] Hot reload failed for bundle '{bundleDir}': {loadError}");
                    }
                }
            }
        }

        void OnDestroy()
        {
            // A destroyed duplicate never became the singleton, so it must not stop the shared
            // watcher or dispose the library.
            if (instance == this)
            {
                CustomNodeSync.StopWatching();
                SymeVex.Content.SynapsePackageLibrary.PackagesChanged -= RescanShaderNodes;
                shaderNodes?.Dispose();
                shaderNodes = null;
            }
        }

        /// <summary>
        /// FXIDからエントリを取得するヘルパー
        /// </summary>
        public FxShaderDatabase.FxShaderEntry GetEntry(string fxId)
        {
            return database?.GetEntry(fxId);
        }

        /// <summary>
        /// シェーダー名からエントリを取得するヘルパー
        /// </summary>
        public FxShaderDatabase.FxShaderEntry GetEntryByShaderName(string shaderName)
        {
            return database?.GetEntryByShaderName(shaderName);
        }
    }

    /// <summary>
    /// シェーダープロパティの型情報
    /// </summary>
    [System.Serializable]
    public class ShaderPropertyInfo
    {
        public string propertyName;
        public int propertyID;
        public UnityEngine.Rendering.ShaderPropertyType propertyType;
        public float rangeMin;
        public float rangeMax;
        public int order;
    }
}
