/*
 * Plays a media file through LibVLC, copies its decoded frames into a Unity RenderTexture, and
 * exposes playback state as reactive properties and events. VLC events arrive off the main thread.
 * They are only queued, and they run at the top of Update. While pumping, Update builds or
 * rebuilds the texture to the reported size, blits each new frame, and publishes the position. It
 * damps that position after seeks and treats a jump back to near the start as reaching the end.
 * Play must succeed before any frames are pumped. `_expectedStops` lets HandleStopped tell the
 * controller's own stops apart from the content ending.
 */
using System;
using System.Collections.Concurrent;
using Cysharp.Threading.Tasks;
using LibVLCSharp;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Content
{
    public class VLCController : MonoBehaviour, IPlayContent
    {
        public ReactiveProperty<bool> isPlayback = new ReactiveProperty<bool>(false);

        public ReactiveProperty<float> seekTimeMax = new ReactiveProperty<float>(0);
        public ReactiveProperty<float> seekTimeForView = new ReactiveProperty<float>(0);

        public ReactiveProperty<float> videoSpeed = new ReactiveProperty<float>(1.0f);

        [NonSerialized] public ReactiveProperty<bool> isMuted = new ReactiveProperty<bool>(true);
        [NonSerialized] public ReactiveProperty<float> volume = new ReactiveProperty<float>(1.0f);

        public ReactiveProperty<bool> isActive = new ReactiveProperty<bool>(false);

        public ReactiveProperty<bool> isSeekBarUsed = new ReactiveProperty<bool>(false);

        public IObservable<Unit> OnPlayObservable => onPlay;
        private Subject<Unit> onPlay = new Subject<Unit>();

        public IObservable<Unit> OnStopObservable => onStop;
        private Subject<Unit> onStop = new Subject<Unit>();

        public IObservable<Unit> OnReachedEndObservable => onReachedEnd;
        private Subject<Unit> onReachedEnd = new Subject<Unit>();

        public IObservable<string> OnErrorObservable => onError;
        private Subject<string> onError = new Subject<string>();

        /// <summary>
        /// A scale of -1 with an offset of 1 maps each texture coordinate u to 1 - u, which flips
        /// both axes during the Blit.
        /// </summary>
        internal static readonly Vector2 FlipScale = new Vector2(-1f, -1f);
        internal static readonly Vector2 FlipOffset = new Vector2(1f, 1f);

        private MediaPlayer _mediaPlayer;
        private Texture2D _texture;

        private RenderTexture _targetRenderTexture;
        /// <summary>
        /// True only between a successful Play and a Stop, an error or destruction. It gates the
        /// frame work in Update and the end handling in HandleStopped.
        /// </summary>
        private bool _pumping;
        private bool _userStopped;
        private int _expectedStops;   // user-/code-initiated Stop() events still in flight
        private bool _errored;
        /// <summary>
        /// Set when the speed is 0.01 or less. It makes Play and isPlayback re-pause the player, so
        /// a zero speed survives those calls.
        /// </summary>
        private bool _rateFrozen;
        private float _lastTimeSec;

        /// <summary>
        /// After a Seek, position reads from the player are ignored for 0.5 s, so the view keeps
        /// the target rather than a stale time.
        /// </summary>
        private float _seekSuppressUntil;
        private const float SeekSuppressSec = 0.5f;

        /// <summary>
        /// Marks a seek in progress so that a jump backward is not taken as a loop end. It is
        /// cleared once the time is within 1 s of the target, or after 5 s.
        /// </summary>
        private bool _seekLandingPending;
        private float _seekLandingTargetSec;
        private float _seekLandingDeadline;
        private const float SeekLandingGraceSec = 5.0f;

        private const float SeekLandingToleranceSec = 1.0f;

        private VLCContent vlcContentData = null;

        /// <summary>
        /// Volume on VLC's 0..100 scale. Update reapplies it every frame while pumping.
        /// </summary>
        private int _desiredVolume = 0;

        // Main-thread queue for VLC callbacks.
        private readonly ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();

        public VLCContent VLCContentData => vlcContentData;

        public RenderTexture TargetRenderTexture
        {
            get => _targetRenderTexture;
            set => _targetRenderTexture = value;
        }

        public bool HasDecodedTexture => _texture != null;
        /// <summary>
        /// VLC reports Time and Length in milliseconds. Both properties read 0 when there is no
        /// player or the manager is shutting down.
        /// </summary>
        public float CurrentTime => (_mediaPlayer == null || VLCManager.IsShuttingDown) ? 0f : _mediaPlayer.Time / 1000f;
        public float Duration => (_mediaPlayer == null || VLCManager.IsShuttingDown) ? 0f : _mediaPlayer.Length / 1000f;

        /// <summary>
        /// Prefers the decoded texture's size, then the size the player reports for video index 0,
        /// and otherwise returns zero.
        /// </summary>
        public Vector2Int GetContentSize()
        {
            if (_texture != null)
            {
                return new Vector2Int(_texture.width, _texture.height);
            }

            if (_mediaPlayer != null && !VLCManager.IsShuttingDown)
            {
                uint width = 0, height = 0;
                _mediaPlayer.Size(0, ref width, ref height);
                return new Vector2Int((int)width, (int)height);
            }

            return Vector2Int.zero;
        }

        /// <summary>
        /// Creates the player lazily. If the manager returns null, the field stays null, and every
        /// caller checks for that.
        /// </summary>
        void EnsureMediaPlayer()
        {
            if (_mediaPlayer != null)
            {
                return;
            }

            _mediaPlayer = VLCManager.CreateMediaPlayer();
            if (_mediaPlayer == null) // mid-teardown: stay unplayable (callers null-check)
            {
                return;
            }

            // Callbacks are hooked once for the player's lifetime.
            _mediaPlayer.EncounteredError += OnEncounteredErrorFromVlc;
            _mediaPlayer.Stopped += OnStoppedFromVlc;
            _mediaPlayer.Playing += OnPlayingFromVlc;
        }

        /// <summary>
        /// Runs on a VLC thread, so it only queues the work. Re-applying the audio state once
        /// playback starts sets the volume on the now-playing player.
        /// </summary>
        private void OnPlayingFromVlc(object sender, EventArgs e)
        {
            _mainThreadActions.Enqueue(ApplyAudioState);
        }

        private void OnEncounteredErrorFromVlc(object sender, EventArgs e)
        {
            _mainThreadActions.Enqueue(HandleEncounteredError);
        }

        /// <summary>
        /// Setting `_errored` makes HandleStopped ignore any later stop. Listeners get the error
        /// with the file path, followed by a stop.
        /// </summary>
        private void HandleEncounteredError()
        {
            _errored = true;
            _pumping = false;

            string path = vlcContentData != null ? vlcContentData.filePath : "(unknown)";
            Debug.LogError($"[VLCController] Playback error: {path}");

            isPlayback.Value = false;
            isActive.Value = false;
            onError.OnNext(path);
            onStop.OnNext(Unit.Default);
        }

        private void OnStoppedFromVlc(object sender, EventArgs e)
        {
            _mainThreadActions.Enqueue(HandleStopped);
        }

        /// <summary>
        /// The checks run in order. Each pending expected stop swallows exactly one event. Then
        /// user stops, errors, an idle pump or a missing player are ignored. Anything left counts
        /// as the content ending: the end event is raised, and if playback is still wanted, the
        /// player is restarted.
        /// </summary>
        private void HandleStopped()
        {
            if (_expectedStops > 0) // our own Stop() — not the content ending
            {
                _expectedStops--;
                return;
            }

            if (_userStopped || _errored)
            {
                return;
            }

            if (!_pumping)
            {
                return;
            }

            if (_mediaPlayer == null)
            {
                return;
            }

            onReachedEnd.OnNext(Unit.Default);

            if (isPlayback.Value)
            {
                Debug.LogWarning("[VLCController] Unexpected native stop (input-repeat exhausted?) — restarting");
                _mediaPlayer.Play();
            }
        }

        void Start()
        {
            EnsureMediaPlayer();

            // Speeds above 0.01 set the rate, resuming with Play first if the player was frozen
            // and playback is on. Zero and negative speeds both pause instead.
            videoSpeed.Subscribe(value =>
            {
                if (_mediaPlayer == null)
                {
                    return;
                }

                if (value > 0.01f)
                {
                    if (_rateFrozen)
                    {
                        _rateFrozen = false;
                        if (isPlayback.Value)
                        {
                            _mediaPlayer.Play();
                        }
                    }

                    _mediaPlayer.SetRate(value);
                }
                else
                {
                    // Zero speed freezes the picture by pausing instead of stopping.
                    _rateFrozen = true;
                    _mediaPlayer.SetPause(true);
                }
            }).AddTo(this);

            // On true, Play is followed by a re-pause if frozen. On false, the player is paused
            // rather than stopped, so pumping continues and the last frame stays.
            isPlayback.Subscribe(value =>
            {
                if (_mediaPlayer == null)
                {
                    return;
                }

                if (value)
                {
                    _mediaPlayer.Play();
                    if (_rateFrozen)
                    {
                        _mediaPlayer.SetPause(true);
                    }
                }
                else
                {
                    _mediaPlayer.SetPause(true);
                }
            }).AddTo(this);

            isMuted.Subscribe(_ => ApplyAudioState()).AddTo(this);
            volume.Subscribe(_ => ApplyAudioState()).AddTo(this);
        }

        private void ApplyAudioState()
        {
            // Example: a volume of 0.37 gives 37. Values outside 0..1 are clamped first, and muted
            // gives 0.
            _desiredVolume = isMuted.Value
                ? 0
                : Mathf.RoundToInt(Mathf.Clamp01(volume.Value) * 100f);

            if (_mediaPlayer != null)
            {
                _mediaPlayer.SetVolume(_desiredVolume);
            }
        }

        void Update()
        {
            if (VLCManager.IsShuttingDown)
            {
                return;
            }

            // Drain cross-thread actions first.
            while (_mainThreadActions.TryDequeue(out Action action))
            {
                action();
            }

            if (_mediaPlayer == null || !_pumping)
            {
                return;
            }

            _mediaPlayer.SetVolume(_desiredVolume);

            // Create texture once media reports dimensions.
            if (_texture == null)
            {
                uint width = 0, height = 0;
                _mediaPlayer.Size(0, ref width, ref height);

                if (width > 0 && height > 0)
                {
                    // The texture is created only once both dimensions are nonzero. The target is
                    // then released, resized and recreated to match.
                    _texture = TextureHelper.CreateNativeTexture(ref _mediaPlayer, true, BitDepth.Bit8);

                    if (_texture != null && _targetRenderTexture != null)
                    {
                        _targetRenderTexture.Release();
                        _targetRenderTexture.width = (int)width;
                        _targetRenderTexture.height = (int)height;
                        _targetRenderTexture.Create();
                    }
                }
            }
            else
            {
                uint width = 0, height = 0;
                _mediaPlayer.Size(0, ref width, ref height);

                // Destroying the texture and returning skips this frame. The next Update takes the
                // creation branch at the new size.
                if (width > 0 && height > 0 && ((int)width != _texture.width || (int)height != _texture.height))
                {
                    // Resolution changed mid-stream — rebuild on next pass.
                    UnityEngine.Object.Destroy(_texture);
                    _texture = null;
                    return;
                }

                // Blits only when UpdateTexture returns true.
                if (TextureHelper.UpdateTexture(_texture, ref _mediaPlayer) && _targetRenderTexture != null)
                {
                    // Copy into the target, flipped on both axes.
                    Graphics.Blit(_texture, _targetRenderTexture, FlipScale, FlipOffset);
                }
            }

            if (_mediaPlayer.Length > 0)
            {
                seekTimeMax.Value = _mediaPlayer.Length / 1000f;

                // While the user drags the seek bar, the player's position is not pushed to the
                // view.
                if (!isSeekBarUsed.Value)
                {
                    float timeSec = _mediaPlayer.Time / 1000f;

                    if (Time.unscaledTime > _seekSuppressUntil)
                    {
                        // Example: after seeking to 30 s, a read of 29.4 s lands the seek. A drop
                        // from 118 s to 0.5 s is more than 1 s backward and under 2 s from the
                        // start, so it raises the end event. A landed seek to 0 does not.
                        bool seekLanded = _seekLandingPending &&
                            Mathf.Abs(timeSec - _seekLandingTargetSec) <= SeekLandingToleranceSec;

                        // clear on landing or deadline
                        if (seekLanded || Time.unscaledTime > _seekLandingDeadline)
                        {
                            _seekLandingPending = false;
                        }

                        // a backward jump to near the file start counts as reaching the end
                        if (!seekLanded && _lastTimeSec - timeSec > SeekLandingToleranceSec && timeSec < 2.0f)
                        {
                            onReachedEnd.OnNext(Unit.Default);
                        }

                        seekTimeForView.Value = timeSec;
                        _lastTimeSec = timeSec;
                    }
                }
            }
        }

        /// <summary>
        /// A failed cast or a missing file returns without changing any state, and only the
        /// missing-file case emits an error. Stopping a playing player counts an expected stop, so
        /// the later Stopped event is not read as an end. Content, target, pumping and the flags
        /// are committed only after the VLC calls succeed.
        /// </summary>
        public async UniTask Play(PolymorphicContentData contentData, RenderTexture renderTexture)
        {
            VLCContent videoContentData = contentData as VLCContent;
            if (videoContentData == null)
            {
                Debug.LogError("[VLCController] vlcContentData is null! Cast failed.");
                return;
            }

            string filePath = videoContentData.filePath;
            if (!System.IO.File.Exists(filePath))
            {
                Debug.LogError($"[VLCController] File not found: {filePath}");
                onError.OnNext(filePath);
                return;
            }

            EnsureMediaPlayer();

            if (_mediaPlayer == null)
            {
                Debug.LogError("[VLCController] MediaPlayer unavailable (shutting down?)");
                return;
            }

            try
            {
                if (_mediaPlayer.IsPlaying)
                {
                    _userStopped = true;
                    _expectedStops++;
                    _mediaPlayer.Stop();
                }

                // Drop the texture of the previous media.
                if (_texture != null)
                {
                    UnityEngine.Object.Destroy(_texture);
                    _texture = null;
                }

                seekTimeMax.Value = 0;
                seekTimeForView.Value = 0;
                _lastTimeSec = 0f;
                _seekSuppressUntil = 0f;
                _seekLandingPending = false;

                // The Media object is disposed right after assignment and is not used again here.
                var media = new Media(filePath, FromType.FromPath);
                _mediaPlayer.Media = media;
                media.Dispose();

                _userStopped = false;
                _errored = false;
                _mediaPlayer.Play();
                if (_rateFrozen)
                {
                    _mediaPlayer.SetPause(true);
                }
                ApplyAudioState();
            }
            catch (Exception exception)
            {
                Debug.LogError($"[VLCController] Exception: {exception}");
                _pumping = false;
                isPlayback.Value = false;
                isActive.Value = false;
                onError.OnNext(filePath);
                return;
            }

            vlcContentData = videoContentData;
            _targetRenderTexture = renderTexture;
            _pumping = true;
            isPlayback.Value = true;
            isActive.Value = true;
            onPlay.OnNext(Unit.Default);
        }

        /// <summary>
        /// Ignored without a player. The view jumps to the target at once, and both the suppression
        /// window and the landing check start from now.
        /// </summary>
        public void Seek(float time)
        {
            if (_mediaPlayer == null)
            {
                return;
            }

            _seekSuppressUntil = Time.unscaledTime + SeekSuppressSec;
            seekTimeForView.Value = time;
            _seekLandingPending = true;
            _seekLandingTargetSec = time;
            _seekLandingDeadline = Time.unscaledTime + SeekLandingGraceSec;
            _mediaPlayer.SeekTo(TimeSpan.FromSeconds(time));
        }

        /// <summary>
        /// An expected stop is counted only when the player is not already stopped, ended, idle or
        /// errored. `isPlayback` is left unchanged; only `isActive` and the stop event change.
        /// </summary>
        public void Stop()
        {
            _pumping = false;
            _userStopped = true;

            if (_mediaPlayer != null)
            {
                VLCState state = _mediaPlayer.State;
                if (state != VLCState.Stopped && state != VLCState.Ended &&
                    state != VLCState.NothingSpecial && state != VLCState.Error)
                {
                    _expectedStops++;
                }

                _mediaPlayer.Stop();
            }

            if (_texture != null)
            {
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }

            isActive.Value = false;
            onStop.OnNext(Unit.Default);
        }

        /// <summary>
        /// Replaces the content data and writes it as JSON to the cache folder, named by the
        /// content's `uniqueName` plus ".json".
        /// </summary>
        public void UpdateContentData(VLCContent contentData)
        {
            vlcContentData = contentData;
            string json = JsonUtility.ToJson(vlcContentData);
            AtomicJsonFile.Write(ContentPathManager.contentCacheFolder + vlcContentData.uniqueName + ".json", json);
        }

        /// <summary>
        /// During manager shutdown, the player reference is only dropped. Otherwise the player goes
        /// to the manager for deferred destruction.
        /// </summary>
        private void OnDestroy()
        {
            _pumping = false;
            _userStopped = true;

            if (_texture != null)
            {
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }

            if (_mediaPlayer == null)
            {
                return;
            }

            if (VLCManager.IsShuttingDown)
            {
                _mediaPlayer = null;
                return;
            }

            VLCManager.DestroyMediaPlayerDeferred(_mediaPlayer);
            _mediaPlayer = null;
        }
    }
}
