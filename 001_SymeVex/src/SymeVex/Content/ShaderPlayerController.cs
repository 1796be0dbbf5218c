/*
 * Runs a fragment shader loaded from a file into a layer's render texture and feeds it per-frame
 * parameters. Play replaces any existing ShaderRenderer component and compiles the file named by
 * the content. It then sizes the caller's texture to the layer resolution injected through
 * InjectionLayerCurrentResolution and sets that texture as the renderer's target. Update fills
 * FragmentConstantBuffer each frame with time, resolution, global bpm and four user parameters,
 * and sends it to constant buffer slot 0. Compile can be called again to reload the file, with a
 * solid magenta shader as the fallback on failure; onPlay and onStop notify the UI.
 */
using System;
using UnityEngine;
using SymeVex.Wrapper;
using UnityRuntimeShader;
using UniRx;
using Cysharp.Threading.Tasks;


namespace SymeVex.Content
{
    //parameter float2 resolution, float time, float globalBPM, float param0,param1,param2,param3
    //constantbufferのmemory layoutは16バイト単位
    public class ShaderPlayerController : MonoBehaviour, IPlayContent
    {
        /// <summary>
        /// These Subjects have no replay, so subscribers only hear Play and Stop calls made after
        /// they subscribe.
        /// </summary>
        Subject<Unit> onPlay = new Subject<Unit>();
        public IObservable<Unit> OnPlayObservable => onPlay;
        
        Subject<Unit> onStop = new Subject<Unit>();
        public IObservable<Unit> OnStopObservable => onStop;

        [SerializeField]
        [Header("parameter")]
        int currentResolutionX;
        [SerializeField]
        int currentResolutionY;
        [SerializeField]
        public ReactiveProperty<float> param0;
        [SerializeField]
        public ReactiveProperty<float> param1;
        [SerializeField]
        public ReactiveProperty<float> param2;
        [SerializeField]
        public ReactiveProperty<float> param3;
        [SerializeField]
        public ReactiveProperty<string> errorMessage;

        private ShaderRenderer shaderRenderer;
        private ShaderThumbnailFactory shaderThumbnailFactory;

        private ShaderContent shaderContentData;
        private RenderTexture renderTex;
        private System.IDisposable currentResolutionXDisposable;
        private System.IDisposable currentResolutionYDisposable;

        //fragmentの定数バッファで記述するパラメータたち
        private FragmentConstantBuffer fragmentConstantBuffer;
        
        //エラー時に表示する用のフラグメントシェーダー
        private string errorFragmentShaderCode = @"float4 Frag(VsOutput input) : SV_TARGET
{
    return float4(1.0,0.0,1.0,1.0);
}";


        private void Start()
        {
           var shaderThumbnailFactories = FindObjectsByType<ShaderThumbnailFactory>(FindObjectsSortMode.None);
            // Takes the first match; at least one ShaderThumbnailFactory must exist in the scene,
            // or the indexing throws.
            shaderThumbnailFactory = shaderThumbnailFactories[0];
        }

        //レイヤーの解像度を注入する
        public void InjectionLayerCurrentResolution(IObservable<int> x, IObservable<int> y)
        {
            // Earlier subscriptions are disposed so that only the most recently injected layer
            // drives the resolution.
            currentResolutionXDisposable?.Dispose();
            currentResolutionYDisposable?.Dispose();
        

            // Each axis triggers Resize on its own, so a change to both dimensions recreates the
            // texture twice.
            currentResolutionXDisposable = x.Subscribe(resolutionX => {
                currentResolutionX = resolutionX;
                Resize();
            });

            currentResolutionYDisposable = y.Subscribe(resolutionY => {
                currentResolutionY = resolutionY;
                Resize();
            });
        }

        private void Resize()
        {
            Debug.Log("Resize");
            // Before Play there is no renderer or target texture, so new sizes are only stored
            // here and applied later by Play.
            if(shaderRenderer != null)
            {
                renderTex.Release();
                renderTex.width = currentResolutionX;
                renderTex.height = currentResolutionY;
                renderTex.Create();
                shaderRenderer.TargetTexture = renderTex;
            }
        }

        //エディタ上での変更を適用させる用
        public void Compile()
        {
           // Requires Play to have run first, because it uses shaderContentData and
           // shaderRenderer. A path that is missing under the shader folder is used as given.
           var filePath = ContentPathManager.shaderFolder + shaderContentData.filePath; 
            if(!System.IO.File.Exists(filePath))
            {
                filePath = shaderContentData.filePath;
            }
            shaderRenderer.ShaderCode = System.IO.File.ReadAllText(filePath);
            shaderRenderer.CompileShader(out var _errorMessage);
            errorMessage.Value = _errorMessage;
            // A null message means success. Any message swaps in the magenta fallback so the layer
            // shows a visible error color, while errorMessage keeps the original text for the UI.
            if(errorMessage.Value != null)
            {
                shaderRenderer.ShaderCode = errorFragmentShaderCode;
                shaderRenderer.CompileShader(out var __errorMessage);
            }
        }
        

        private void Update()
        {
            // The buffer is filled every frame even when stopped, but it is sent only while a
            // renderer exists.
            fragmentConstantBuffer.time = Time.time;
            fragmentConstantBuffer.resolution = new Vector2(currentResolutionX,currentResolutionY);
            fragmentConstantBuffer.globalBPM = GlobalTempoWrapper.Instance.globalTempo.bpm.Value;
            fragmentConstantBuffer.param0 = param0.Value;
            fragmentConstantBuffer.param1 = param1.Value;
            fragmentConstantBuffer.param2 = param2.Value;
            fragmentConstantBuffer.param3 = param3.Value;
            
            if(shaderRenderer != null)
            {
                shaderRenderer.SetConstantBuffer(0, fragmentConstantBuffer);
            }
        } 

        public async UniTask Play(PolymorphicContentData contentData,RenderTexture renderTexture)
        {
            //すでにシェーダーランタイムがAddComponentされていたら外す
            if(shaderRenderer != null)
            {
                // Destroy takes effect at the end of the frame, so both the old and the new
                // renderer components exist for that frame.
                Destroy(shaderRenderer);
            }
            //シェーダーランタイムを追加
            shaderRenderer = gameObject.AddComponent<ShaderRenderer>();
            shaderContentData = contentData as ShaderContent;

            Compile();

            renderTex = renderTexture;
            renderTex.Release();
            // Uses the injected layer resolution rather than the texture's current size.
            renderTex.width = currentResolutionX;
            renderTex.height = currentResolutionY;
            renderTex.Create();
            shaderRenderer.TargetTexture = renderTex;

            onPlay.OnNext(Unit.Default);
        }

        public void Stop()
        {
            //シェーダーランタイムを削除
            if(shaderRenderer != null)
            {
                Destroy(shaderRenderer);
            }

            // The resolution subscriptions are dropped here, so InjectionLayerCurrentResolution
            // must be called again for a later Play to track the layer size.
            currentResolutionXDisposable?.Dispose();
            currentResolutionYDisposable?.Dispose();

            onStop.OnNext(Unit.Default);
        }

        /// <summary>
        /// The field order matches the shader's buffer. Resolution, time and globalBPM fill the
        /// first 16 bytes (8 + 4 + 4), and the four params fill the second 16 bytes, 32 bytes in
        /// total.
        /// </summary>
        public struct FragmentConstantBuffer
        {
            public Vector2 resolution;
            public float time;
            public float globalBPM;
            public float param0;
            public float param1;
            public float param2;
            public float param3;
        }
    }
}
