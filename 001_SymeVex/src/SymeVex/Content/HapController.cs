/*
 * Wraps a Klak.Hap HapPlayer component that this object creates and replaces, and publishes its
 * state through reactive properties that UI code binds to. Play resolves the file path, sizes the
 * caller's render texture to the video and turns playback on; the isPlayback subscription then
 * pauses or resumes by setting the player's speed to zero or to videoSpeed. Update reads duration
 * and position every frame, feeds the seek bar values and raises the reached-end event when the
 * position wraps back during forward play. Seek and Stop reset the wrap tracker so their jumps are
 * not taken for a loop.
 */
using System;
using System.IO;
using Cysharp.Threading.Tasks;
using Klak.Hap;
using UniRx;
using UnityEngine;
using UnityEngine.Serialization;

namespace SymeVex.Content
{
    public class HapController : MonoBehaviour, IPlayContent
    {
        [FormerlySerializedAs("isPlay")]
        public ReactiveProperty<bool> isPlayback = new(false);
        public ReactiveProperty<float> seekTimeMax = new(0);
        public ReactiveProperty<float> seekTimeForView = new(0);
        public ReactiveProperty<float> videoSpeed = new(1);
        public ReactiveProperty<bool> isActive = new(false);
        private Subject<Unit> onPlay = new();
        private Subject<Unit> onStop = new();
        private Subject<Unit> onReachedEnd = new();
        /// <summary>
        /// Position seen in the previous Update, with -1 meaning no sample yet; loop detection
        /// needs a value of zero or more, so resetting it to -1 skips one comparison.
        /// </summary>
        private float lastLoopTime = -1f;
        public IObservable<Unit> OnPlayObservable => onPlay;
        public IObservable<Unit> OnStopObservable => onStop;
        public IObservable<Unit> OnReachedEndObservable => onReachedEnd;
        /// <summary>
        /// While true, Update stops overwriting seekTimeForView and suppresses loop detection, so
        /// dragging the bar backwards is not reported as reaching the end.
        /// </summary>
        public ReactiveProperty<bool> isSeekBarUsed = new();

        private HapPlayer hapPlayer;
        public HapPlayer HapPlayer => hapPlayer;

        private HapContent hapContentData;
        public HapContent HapContentData => hapContentData;

        /// <summary>
        /// 現在の再生位置を常に正で返す。停止中・duration 未確定時は 0。
        /// </summary>
        public float PlaybackPosition
        {
            get
            {
                if (hapPlayer == null || hapPlayer.streamDuration <= 0)
                {
                    return 0f;
                }
                var duration = (float)hapPlayer.streamDuration;
                // Folds the raw time into the clip's range: with duration 10, time 23 gives 3, and
                // time -3 gives -3 % 10 = -3, then 7.
                var t = hapPlayer.time % duration;
                return t >= 0f ? t : t + duration;
            }
        }
        void Start()
        {
            // Speed changes reach the player only while playing; while paused, Resume picks up the
            // latest value later.
            videoSpeed
                .Subscribe(value =>
                {
                    if (isPlayback.Value)
                    {
                        ChangeVideoSpeed(value);
                    }
                }).AddTo(this);
            isPlayback
                .Subscribe(value =>
                {
                    if (value)
                    {
                        Resume();
                    }
                    else
                    {
                        Pause();
                    }
                }).AddTo(this);
        }

        void Update()
        {
            if (hapPlayer == null)
            {
                return;
            }

            if (hapPlayer.streamDuration <= 0)
            {
                return;
            }

            // Set every frame; the property only notifies subscribers when the duration actually
            // changes.
            seekTimeMax.Value = (float)hapPlayer.streamDuration;
            var playbackPos = PlaybackPosition;
            if (!isSeekBarUsed.Value)
            {
                seekTimeForView.Value = playbackPos;
            }

            // 正方向再生中にループが発生したことを検出
            if (isActive.Value && !isSeekBarUsed.Value && hapPlayer.speed > 0 && lastLoopTime >= 0 && playbackPos < lastLoopTime)
            {
                // A forward wrap shows as the position dropping, e.g. 9.95 then 0.02 in a 10 s
                // clip. Speeds of zero or below are excluded because a paused position does not
                // move and reverse play lowers it every frame.
                onReachedEnd.OnNext(Unit.Default);
            }

            lastLoopTime = playbackPos;
        }

        public async UniTask Play(PolymorphicContentData contentData, RenderTexture renderTexture)
        {
            // A new component replaces the old one on each Play, so anything holding the previous
            // HapPlayer has to pick up the new one; the crossfade loop does this from
            // OnPlayObservable.
            if (hapPlayer != null)
            {
                Destroy(hapPlayer);
            }
            hapPlayer = gameObject.AddComponent<HapPlayer>();
            // contentData has to be a HapContent, as its filePath is read on the next line.
            hapContentData = contentData as HapContent;
            // The path is first tried under the hap folder; if no file is there, filePath is used
            // as given.
            var resolvedVideoFilePath = ContentPathManager.hapFolder + hapContentData.filePath;
            if (!File.Exists(resolvedVideoFilePath))
            {
                resolvedVideoFilePath = hapContentData.filePath;
            }
            hapPlayer.Open(resolvedVideoFilePath, HapPlayer.PathMode.LocalFileSystem);
            lastLoopTime = -1f;
            ChangeVideoSpeed(videoSpeed.Value);

            // A created render texture can't be resized, so it is released first and recreated at
            // the video's frame size.
            renderTexture.Release();
            renderTexture.width = hapPlayer.texture.width;
            renderTexture.height = hapPlayer.texture.height;
            renderTexture.Create();
            hapPlayer.targetTexture = renderTexture;
            // If this changes the value, the subscription in Start runs Resume, which sets the
            // unrounded videoSpeed; if playback was already on, nothing fires.
            isPlayback.Value = true;
            // Fired after the target texture is set and before isActive, so listeners already see
            // a player with a texture and a target.
            onPlay.OnNext(Unit.Default);
            isActive.Value = true;
        }
        private void ChangeVideoSpeed(float value)
        {
            if (hapPlayer == null)
            {
                return;
            }
            // Rounded to two decimals with midpoints away from zero: 1.2371 becomes 1.24.
            var speed = (float)Math.Round(value, 2, MidpointRounding.AwayFromZero);
            hapPlayer.speed = speed;
        }
        private void Resume()
        {
            if (hapPlayer == null)
            {
                return;
            }

            hapPlayer.speed = videoSpeed.Value;
        }
        private void Pause()
        {
            if (hapPlayer == null)
            {
                return;
            }
            hapPlayer.speed = 0;
        }
        public void Seek(float time)
        {
            if (hapPlayer == null)
            {
                return;
            }

            // The time is stored as given; PlaybackPosition folds it into the clip's range when
            // read.
            hapPlayer.time = time;
            lastLoopTime = -1f; // Seekによる変化で誤検出しないようリセット
        }
        public void Stop()
        {
            if (hapPlayer != null)
            {
                // Destroy completes at the end of the frame; the field keeps the destroyed
                // component, which Unity's null check then reports as null, so the other methods'
                // guards return early.
                Destroy(hapPlayer);
            }
            lastLoopTime = -1f;
            onStop.OnNext(Unit.Default);
            isActive.Value = false;
        }
        public void UpdateContentData(HapContent contentData)
        {
            hapContentData = contentData;
            var data = UnityEngine.JsonUtility.ToJson(hapContentData);
            // Saves the content data as JSON in the cache folder, named by its uniqueName plus
            // ".json".
            AtomicJsonFile.Write(ContentPathManager.contentCacheFolder + hapContentData.uniqueName + ".json", data);
        }
    }
}
