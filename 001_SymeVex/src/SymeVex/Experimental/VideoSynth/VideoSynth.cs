/*
 * Each frame fills a texture 1080 pixels wide and one pixel high with three test waveforms, one
 * per colour channel, and hands it to four materials as _TexOSC. The same values are kept in the
 * serialized osc lists.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Experimental.VideoSynth
{
    /// <summary>
    /// RGB波のオシレーター信号を生成してマテリアルで処理するコンポーネント
    /// </summary>
    public class VideoSynth:MonoBehaviour
    {
        [SerializeField]
        RawImage outputRawImage;

        /// <summary>
        /// 表示用マテリアル
        /// </summary>
        [SerializeField]
        Material renderMat;

        /// <summary>
        /// 赤色波形用マテリアル
        /// </summary>
        [SerializeField]
        Material waveMat_R;

        /// <summary>
        /// 緑色波形用マテリアル
        /// </summary>
        [SerializeField]
        Material waveMat_G;

        /// <summary>
        /// 青色波形用マテリアル
        /// </summary>
        [SerializeField]
        Material waveMat_B;

        /// <summary>
        /// Stretch in pixels: the red sine repeats every 2π·scale pixels, and the green and blue
        /// waves every 5·scale pixels.
        /// </summary>
        [SerializeField,Range(1,100)]
        float scale;

        /// <summary>
        /// 波形テクスチャの幅
        /// </summary>
        int width = 1080;

        /// <summary>
        /// 赤色オシレーター値リスト
        /// </summary>
        [SerializeField]
        List<float> osc_r = new List<float>();

        /// <summary>
        /// 緑色オシレーター値リスト
        /// </summary>
        [SerializeField]
        List<float> osc_g = new List<float>();

        /// <summary>
        /// 青色オシレーター値リスト
        /// </summary>
        [SerializeField]
        List<float> osc_b = new List<float>();

        Texture2D osc_texture;

        void Start()
        {
            // Update writes into this texture, so it must be created here before the first Update.
            osc_texture= new Texture2D(width, 1);
        }

        void Update()
        {
            osc_r.Clear();
            osc_g.Clear();
            osc_b.Clear();
            for (int x = 0; x < width; x++)
            {
                var pixelPos = x;
                float sinScale = scale;
                // Red is a sine in [-1, 1]; with scale 10, pixel 25 gives sin(2.5), about 0.60.
                var rWave = Mathf.Sin(pixelPos / sinScale);

                var gWave = pixelPos / sinScale * 0.2f;
                gWave -= Mathf.Floor(gWave);
                float alpha = 0;
                if (gWave > 0.5)
                {
                    alpha = 1 - gWave;
                }
                else
                {
                    alpha = gWave;
                }

                alpha *= 2;
                // Green becomes a triangle wave from -1 to 1: with scale 10, pixel 0 gives -1, and
                // pixel 25 gives phase 0.5, alpha 1 and green 1.
                gWave = 2 * (alpha - 0.5f);

                var bWave = pixelPos / sinScale * 0.2f;
                // Blue is the rising sawtooth phase in [0, 1), for example 0.5 at pixel 25 with
                // scale 10.
                bWave -= Mathf.Floor(bWave);

                osc_texture.SetPixel(pixelPos, 0, new Color(rWave, gWave, bWave));
                osc_r.Add(rWave);
                osc_g.Add(gWave);
                osc_b.Add(bWave);
            }
            // Apply uploads all the SetPixel writes to the GPU once per frame.
            osc_texture.Apply();
            renderMat.SetTexture("_TexOSC", osc_texture);
            waveMat_R.SetTexture("_TexOSC", osc_texture);
            waveMat_G.SetTexture("_TexOSC", osc_texture);
            waveMat_B.SetTexture("_TexOSC", osc_texture);
        }
    }
}
