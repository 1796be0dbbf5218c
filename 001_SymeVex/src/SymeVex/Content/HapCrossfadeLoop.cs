/*
 * Makes the controller's clip loop seamlessly by playing the same file a second time and mixing
 * both through mixShader. Play sends the main player's frames into mainRenderTex and the second,
 * looping player's into loopRenderTex, and keeps the main player's original target as
 * destRenderTex; Update blits the two through mixMaterial into that target. The second player
 * waits at speed 0 until the main one passes startTime, a tenth of the duration, then copies its
 * speed. The isCrossfade flag is saved into the content data and reapplied each time the
 * controller starts playback; Stop gives the main player its target back and frees both textures.
 */
using Klak.Hap;
using UniRx;
using UnityEngine;

namespace SymeVex.Content
{
    public class HapCrossfadeLoop : MonoBehaviour
    {
        [SerializeField]private HapController hapController;
        private HapPlayer hapPlayer;
        public ReactiveProperty<bool> isCrossfade = new (false);
        /// <summary>
        /// Opacity ramp for the end of the clip, rising from 0 to 1 over the last startTime
        /// seconds.
        /// </summary>
        ReactiveProperty<float> fxLerpTime = new ();
        /// <summary>
        /// Opacity ramp for the start of the clip, falling from 1 to 0 over the first startTime
        /// seconds.
        /// </summary>
        ReactiveProperty<float> originLerpTime = new ();
        
        [SerializeField] private Shader mixShader;
        [Header("RunTime")]
        private Material mixMaterial = null;
        [SerializeField] private RenderTexture mainRenderTex = null;
        [SerializeField] private RenderTexture loopRenderTex = null;
        [SerializeField] private RenderTexture destRenderTex = null;
        /// <summary>
        /// Length in seconds of each crossfade window, set in Play to duration / 10, e.g. 1 for a
        /// 10 s clip.
        /// </summary>
        private double startTime = 0;
        private int propertyIndex;

        void Start()
        {
            // Subscribing emits the current false at once, so Stop runs during Start; while
            // nothing has played, HapContentData is null and nothing is written.
            isCrossfade
                .Subscribe(value =>
                {
                    if (value)
                    {
                        Play();
                        var data = hapController.HapContentData;
                        if (data == null)
                        {
                            return;
                        }
                        data.isCrossfade = true;
                        hapController.UpdateContentData(data);
                    }
                    else
                    {
                        Stop();
                        var data = hapController.HapContentData;
                        if (data == null)
                        {
                            return;
                        }
                        data.isCrossfade = false;
                        hapController.UpdateContentData(data);
                    }
                })
                .AddTo(this);
            
            mixMaterial =new Material(mixShader);
            propertyIndex = Shader.PropertyToID("_Opacity");
            
            hapController.OnPlayObservable
                .Subscribe(async _ =>
                {
                    var data = hapController.HapContentData;
                    // Forced so the saved flag rebuilds the second player even when the value is
                    // unchanged, since the controller's Play has just replaced the main HapPlayer.
                    isCrossfade.SetValueAndForceNotify(data.isCrossfade);
                }).AddTo(this);
            hapController.OnStopObservable
                .Subscribe(async _ =>
                {
                    Stop();
                }).AddTo(this);
            
            // Both ramps write the same _Opacity value, and a property only notifies when it
            // changes, so in a frame where one ramp is flat the other one sets the opacity.
            fxLerpTime
                .Subscribe(value =>
                {
                    SetOpacity(value);
                })
                .AddTo(this);
            originLerpTime
                .Subscribe(value =>
                {
                    SetOpacity(value);
                })
                .AddTo(this);
        }
        
        private void Play()
        {
            var hapPlayer = hapController.HapPlayer;
            if (hapPlayer == null)
            {
                return;
            }
            // Setup needs the main player's target and frame texture, which the controller's Play
            // sets before it fires OnPlay.
            if (hapPlayer.targetTexture == null)
            {
                return;
            }
            if (hapPlayer.texture == null)
            {
                return;
            }
            startTime = hapController.HapPlayer.streamDuration / 10;
            
            if (this.hapPlayer != null)
            {
                Destroy(this.hapPlayer);
            }
            this.hapPlayer = gameObject.AddComponent<HapPlayer>();
            this.hapPlayer.loop = true;
            
            // The textures of an earlier Play are released, the main player's own target restored first.
            if (mainRenderTex != null && hapController.HapPlayer.targetTexture == mainRenderTex && destRenderTex != null)
            {
                hapController.HapPlayer.targetTexture = destRenderTex;
            }
            ReleaseLoopTextures();
            // Copying the target's descriptor keeps its format; the size is then reset to the
            // video's frame size, which needs the texture released first.
            mainRenderTex = new RenderTexture(hapController.HapPlayer.targetTexture);
            mainRenderTex.Release();
            mainRenderTex.width = hapController.HapPlayer.texture.width;
            mainRenderTex.height = hapController.HapPlayer.texture.height;
            mainRenderTex.Create();

            loopRenderTex = new RenderTexture(hapController.HapPlayer.targetTexture);
            loopRenderTex.Release();
            loopRenderTex.width = hapController.HapPlayer.texture.width;
            loopRenderTex.height = hapController.HapPlayer.texture.height;
            loopRenderTex.Create();
            
            this.hapPlayer.targetTexture = loopRenderTex;
            // The original target has to be read before the next line points the main player at
            // mainRenderTex; in the other order destRenderTex would be mainRenderTex.
            destRenderTex = hapController.HapPlayer.targetTexture;
            hapController.HapPlayer.targetTexture = mainRenderTex;

            // The second player opens the already resolved path, so both play the same file.
            var resolvedVideoFilePath = hapController.HapPlayer.resolvedFilePath;
            this.hapPlayer.Open(resolvedVideoFilePath, HapPlayer.PathMode.LocalFileSystem);
            
            // Held still until Update finds the main player past startTime.
            this.hapPlayer.speed = 0;
        }
        void Update()
        {
            if (!isCrossfade.Value)
            {
                return;
            }

            if (hapPlayer != null && hapController.HapPlayer != null)
            {
                // Once the main time is past startTime, the second player copies the main speed
                // every frame, pauses included.
                if (Mathf.Abs(hapController.HapPlayer.time) > startTime)
                {
                    hapPlayer.speed = hapController.HapPlayer.speed;
                }
                if (mainRenderTex != null)
                {
                    mixMaterial.SetTexture("_LoopTex", loopRenderTex);
                    // The mix runs every frame while crossfading, even when paused, so the
                    // destination keeps showing the blended image.
                    Graphics.Blit(mainRenderTex, destRenderTex, mixMaterial);
                    if (hapController.HapPlayer.speed != 0)
                    {
                        var currentPos = hapController.PlaybackPosition;
                        var duration = hapController.HapPlayer.streamDuration;
                        var playbackDuration = duration - startTime;
                        // With duration 10 and startTime 1: at position 9.5, playbackDuration is 9
                        // and elapsedTime 0.5, so fxLerpTime is 0.5; at position 0.25,
                        // originLerpTime is 0.75; between 1 and 9 both stay at 0.
                        var elapsedTime = currentPos - playbackDuration;
                        fxLerpTime.Value = Mathf.Clamp01((float)elapsedTime / (float)startTime);
                        originLerpTime.Value = 1 - Mathf.Clamp01(currentPos / (float)startTime);
                    }
                }
            }
        }
        
        private void SetOpacity (float value)
        {
            if (mixMaterial != null) mixMaterial.SetFloat(propertyIndex, value);
        }
        
        private void Stop()
        {
            if (hapController.HapPlayer != null &&
                hapController.HapPlayer.targetTexture != null &&
                destRenderTex != null)
            {
                // The main player draws into destRenderTex again before mainRenderTex is freed
                // below.
                hapController.HapPlayer.targetTexture = destRenderTex;
            }

            if (hapPlayer != null)
            {
                Destroy(hapPlayer);
            }

            ReleaseLoopTextures();
        }

        /// <summary>
        /// destRenderTex is left alone here because it is the main player's original target, which
        /// this class did not create.
        /// </summary>
        private void ReleaseLoopTextures()
        {
            if (mainRenderTex != null)
            {
                mainRenderTex.Release();
                Destroy(mainRenderTex);
                mainRenderTex = null;
            }
            if (loopRenderTex != null)
            {
                loopRenderTex.Release();
                Destroy(loopRenderTex);
                loopRenderTex = null;
            }
        }
    }
}
