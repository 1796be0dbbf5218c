/*
 * Keeps one material per mix shader for a layer's output RawImage and switches the image between
 * them, storing the layer's opacity in the alpha of each material's color. A static shader list is
 * shared by all instances: the first SeedFromPrefab or Init call that sees a non-empty list sets
 * it, and later calls leave it alone. Init must run before SwitchMaterial, because mixMat is empty
 * until then. GetRawImage hands the image to the master canvas, and RevertRawImage disables it and
 * returns it to its original parent.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;


namespace SymeVex.Layer
{
    /// <summary>
    /// オリジナル生成された複数のレイヤーのMaterialをRenderTextureに描き込む
    /// 描き込まれたRenderTextureはMaster側で受け取る
    /// </summary>
    public class LayerOutputRawImage : MonoBehaviour
    {
        #region variables

        /// <summary>
        /// The position of a shader in this list is the index that SwitchMaterial takes.
        /// </summary>
        [SerializeField] private List<Shader> mixShaders = new();
        [SerializeField] private Transform outputRawImageParent;
        [SerializeField] private RawImage outputRawImage;

        /// <summary>
        /// 全インスタンスで共有する mix 用 Shader リスト。
        /// </summary>
        private static List<Shader> sharedMixShaders;

        /// <summary>
        /// 共有 Shader リストの読み取り専用アクセサ。
        /// </summary>
        public static IReadOnlyList<Shader> SharedMixShaders => sharedMixShaders;

        /// <summary>
        /// 共有リストが未設定なら Prefab の mixShaders を注入する (LayerFactory の Awake から呼ぶ)。
        /// </summary>
        public static void SeedFromPrefab(LayerOutputRawImage prefabComponent)
        {
            if (sharedMixShaders == null && prefabComponent != null && prefabComponent.mixShaders.Count > 0)
            {
                // This stores the prefab's list reference, so SharedMixShaders reads that same
                // list object.
                sharedMixShaders = prefabComponent.mixShaders;
            }
        }

        /// <summary>
        /// Each Init call appends one material per entry of mixShaders, in the same order.
        /// </summary>
        private List<Material> mixMat = new();

        #endregion

        private Color color;

        public void Init()
        {
            MakeMaterialFromShader();
            SetDefaultMaterial();
        }

        private void MakeMaterialFromShader()
        {
            // 共有 Shader リストが未設定なら自身の mixShaders を登録する
            if (sharedMixShaders == null && mixShaders.Count > 0)
            {
                sharedMixShaders = mixShaders;
            }
            // Materials are built from this instance's own list, not from the shared one.
            int count = mixShaders.Count;

            for (int i = 0; i < count; i++)
            {
                var mat = new Material(mixShaders[i]);

                color = mat.color;
                // Every material starts with alpha 0, which matches the opacity of 0 that the
                // factory gives new layers.
                color.a = 0.0f;
                mat.color = color;

                mixMat.Add(mat);
            }
        }

        private void SetDefaultMaterial()
        {
            // Index 0 is the default material. With an empty shader list, this index throws
            // ArgumentOutOfRangeException.
            outputRawImage.material = mixMat[0];
        }

        private static readonly int SrcPremultipliedId = Shader.PropertyToID("_SrcPremultiplied");

        /// <summary>全マテリアルの _SrcPremultiplied を切り替える</summary>
        public void SetSrcPremultiplied(bool value)
        {
            float v = value ? 1f : 0f;

            foreach (var mat in mixMat)
            {
                mat.SetFloat(SrcPremultipliedId, v);
            }
        }

        public void SetOpacity(float value)
        {
            // Only the material currently in use is changed. The cached value lets SwitchMaterial
            // carry it over: after SetOpacity(0.5) and SwitchMaterial(2), material 2 has alpha
            // 0.5.
            this.opacity = value;
            var currentMat = outputRawImage.material;

            color = currentMat.color;
            color.a = opacity;
            currentMat.color = color;
        }

        private float opacity;

        public void SwitchMaterial(int value)
        {
            // The value indexes mixMat directly, and a value outside 0 to Count-1 throws.
            var nextMat = mixMat[value];
            outputRawImage.material = nextMat;

            color = nextMat.color;
            color.a = opacity;
            nextMat.color = color;
        }

        /// <summary>
        /// 描画に使われている現在の Material
        /// </summary>
        public Material CurrentMaterial => outputRawImage.material;

        /// <summary>全マテリアルの UNITY_UI_CLIP_RECT キーワードを切り替える</summary>
        public void SetClipRectKeyword(bool enable)
        {
            foreach (var mat in mixMat)
            {
                if (enable) mat.EnableKeyword("UNITY_UI_CLIP_RECT");
                else mat.DisableKeyword("UNITY_UI_CLIP_RECT");
            }
        }

        /// <summary>
        /// RawImageを返す
        /// </summary>
        public RawImage GetRawImage()
        {
            // The image is re-enabled here because RevertRawImage disables it. Reparenting is left
            // to the caller.
            outputRawImage.enabled = true;
            return outputRawImage;
        }

        /// <summary>
        /// RawImageを元の親に戻す
        /// </summary>
        public void RevertRawImage()
        {
            outputRawImage.enabled = false;
            // Passing false keeps local values, and the zeroed offsets then make the rect match
            // its anchors inside the original parent.
            outputRawImage.transform.SetParent(outputRawImageParent, false);
            outputRawImage.rectTransform.offsetMin = Vector2.zero;
            outputRawImage.rectTransform.offsetMax = Vector2.zero;
        }
    }
}
