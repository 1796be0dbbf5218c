/*
 * Routes a content item to the playback controller that matches its contentType and stops the
 * other controllers. Timeline, loop, volume and transport queries then go to the Hap, Unity video
 * and VLC controllers in that fixed order, and the first one whose isActive flag is set answers.
 * RenderContent and StopAllContentPlayer share two generation counters, so only the most recent
 * load reads hot cues and signals completion, and loop-range and hot-cue edits wait until that
 * load has settled. Update keeps an A-B loop range by seeking back into it. Eight hot-cue slots
 * mirror the current content's HotCues list and are written back to its cached JSON.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// コンテンツ再生の統括コンポーネント。contentType からコントローラーを選択して Play し、
    /// 再生位置・ループ・音量の取得とアクティブコントローラーへ委譲した Play/Pause などの操作を公開する。
    /// </summary>
    public class ContentPlayer : MonoBehaviour
    {
        /// <summary>
        /// The Hap, Unity video and VLC controllers are the only ones asked for position, duration,
        /// rate, playback state and current content.
        /// </summary>
        [SerializeField] public HapController hapController;
        [SerializeField] public HapPlaySpeedController hapPlaySpeedController;
        [SerializeField] public UnityVideoController unityVideoController;
        [SerializeField] public UnityVideoPlaySpeedController unityVideoPlaySpeedController;
        [SerializeField] public VLCController vlcController;
        [SerializeField] public VLCPlaySpeedController vlcPlaySpeedController;
        [SerializeField] private ImagePlayerController imagePlayerController;
        [SerializeField] private ExternalVideoPlayerController externalVideoPlayerController;
        [SerializeField] private NDIPlayerController ndiPlayerController;
        [SerializeField] private CustomContentPlayer customContentPlayer;
        [SerializeField] private ShaderPlayerController shaderPlayerController;
        [SerializeField] private NodeGraphPlayerController nodeGraphPlayerController;
        /// <summary>
        /// Lazily filled cache for AudioCapableActiveFlags; once it holds any entry it is returned
        /// as is and never rebuilt.
        /// </summary>
        private readonly List<ReactiveProperty<bool>> audioCapableActiveFlags = new List<ReactiveProperty<bool>>();

        /// <summary>
        /// Normalized A-B loop range. (-1,-1) means no loop. x &gt;= 0 with y = -1 means only the
        /// start is marked (armed). x &gt;= 0 with y &gt; x is an active range that Update
        /// enforces.
        /// </summary>
        public ReactiveProperty<Vector2> LoopRange { get; } = new ReactiveProperty<Vector2>(new Vector2(-1f, -1f));

        /// <summary>
        /// Eight normalized hot-cue positions, -1 for an empty slot. The readonly array is never
        /// replaced and only its values change, so streams handed out by ObserveHotCue stay valid
        /// across content changes.
        /// </summary>
        private readonly ReactiveProperty<float>[] hotCuePositions = CreateHotCueProperties();

        /// <summary>本編の再生が末尾（ループ再開時もループしない時も）に到達した</summary>
        public event Action<ContentFinishedKind> OnPlaybackReachedEnd;

        /// <summary>
        /// Collects the reached-end subscriptions made in Awake so OnDestroy can dispose them
        /// together.
        /// </summary>
        private CompositeDisposable reachedEndSubscriptions;

        /// <summary>
        /// Forwards each assigned controller's reached-end stream. VLC is always reported as Loop
        /// and its playback flag is left unchanged. For Unity video and Hap the player's own loop
        /// setting decides, and a non-looping end clears isPlayback before the event is raised, so
        /// listeners already see playback stopped.
        /// </summary>
        private void Awake()
        {
            reachedEndSubscriptions = new CompositeDisposable();
            if (vlcController != null)
                vlcController.OnReachedEndObservable.Subscribe(_ => OnPlaybackReachedEnd?.Invoke(ContentFinishedKind.Loop)).AddTo(reachedEndSubscriptions);
            if (unityVideoController != null)
            {
                unityVideoController.OnReachedEndObservable.Subscribe(_ =>
                {
                    bool loop = unityVideoController.VideoPlayer != null && unityVideoController.VideoPlayer.isLooping;
                    if (!loop) unityVideoController.isPlayback.Value = false;
                    OnPlaybackReachedEnd?.Invoke(loop ? ContentFinishedKind.Loop : ContentFinishedKind.Ended);
                }).AddTo(reachedEndSubscriptions);
            }
            if (hapController != null)
            {
                hapController.OnReachedEndObservable.Subscribe(_ =>
                {
                    // A missing HapPlayer counts as looping, so the end is reported as Loop and
                    // isPlayback stays as it was. Unity video does the opposite and treats a
                    // missing VideoPlayer as not looping.
                    bool loop = hapController.HapPlayer == null || hapController.HapPlayer.loop;
                    if (!loop) hapController.isPlayback.Value = false;
                    OnPlaybackReachedEnd?.Invoke(loop ? ContentFinishedKind.Loop : ContentFinishedKind.Ended);
                }).AddTo(reachedEndSubscriptions);
            }
        }

        private void OnDestroy()
        {
            reachedEndSubscriptions?.Dispose();
        }

        /// <summary>
        /// contentLoadGeneration counts load requests and stops, and loadedContentGeneration
        /// records the last generation that finished. They are equal only when no load is pending,
        /// which IsContentLoadSettled checks.
        /// </summary>
        private int contentLoadGeneration;
        private int loadedContentGeneration;

        /// <summary>
        /// コンテンツを再生する。<para>
        /// 非同期ロード完了時にホットキューをキャッシュから読み込む。<para>
        /// ロード失敗・キャンセル（別素材への切替）でコントローラーが Stop した場合も
        /// デフォルト値に戻すため、キューは必ず完了状態へ遷移させる。
        /// </para></para></summary>
        public async UniTask RenderContent(PolymorphicContentData contentData, RenderTexture renderTexture,
            IObservable<int> currentResolutionX, IObservable<int> currentResolutionY)
        {
            ClearLoopRange();
            // Taking the generation before the await lets a later call supersede this one.
            // Example: call A takes 1 and call B takes 2 before A returns. A's finally sees 1 != 2
            // and skips, and only B loads hot cues and sets loadedContentGeneration to 2.
            int loadGeneration = ++contentLoadGeneration;
            // Cues are emptied up front so the previous content's positions are not shown while
            // loading, and CanEditHotCues stays false until the generations match again.
            ResetHotCueState();
            try
            {
                await RenderContentInternal(contentData, renderTexture, currentResolutionX, currentResolutionY);
            }
            finally
            {
                // The finally runs even when the load throws or is cancelled, so the latest
                // request still settles and fires OnContentLoadCompleted before the exception
                // propagates to the caller.
                if (loadGeneration == contentLoadGeneration)
                {
                    // Reads cues from whichever controller is active now. If no Hap, Unity video
                    // or VLC content became active, all slots stay at -1.
                    LoadHotCuesFromContent();
                    loadedContentGeneration = loadGeneration;
                    onContentLoadCompleted.OnNext(Unit.Default);
                }
            }
        }

        /// <summary>
        /// Raised once per settled RenderContent, after hot cues are loaded. StopAllContentPlayer
        /// does not raise it.
        /// </summary>
        private readonly Subject<Unit> onContentLoadCompleted = new Subject<Unit>();

        /// <summary>
        /// Stops the other players before awaiting the chosen controller's Play. ContentType.Null
        /// changes nothing and leaves any running player going. Node stops every listed player and,
        /// when no node controller is assigned, only logs an error.
        /// </summary>
        private async UniTask RenderContentInternal(PolymorphicContentData contentData, RenderTexture renderTexture,
            IObservable<int> currentResolutionX, IObservable<int> currentResolutionY)
        {
            // ノードグラフでない素材に切り替わったらグラフ実行を止める（再開は Play）
            if (contentData.contentType != ContentType.Node)
                nodeGraphPlayerController?.Stop();

            switch (contentData.contentType)
            {
                case ContentType.Null: break;
                
                case ContentType.Hap:
                    StopAllPlayersExcept(hapController);
                    await hapController.Play(contentData as HapContent, renderTexture);
                    break;
                
                case ContentType.Video:
                    StopAllPlayersExcept(unityVideoController);
                    await unityVideoController.Play(contentData as VideoContent, renderTexture);
                    break;
                
                case ContentType.VLC:
                    StopAllPlayersExcept(vlcController);
                    await vlcController.Play(contentData as VLCContent, renderTexture);
                    break;

                case ContentType.Image:
                    StopAllPlayersExcept(imagePlayerController);
                    await imagePlayerController.Play(contentData as ImageContent, renderTexture);
                    break;
                
                case ContentType.Spout:
                    StopAllPlayersExcept(externalVideoPlayerController);
                    await externalVideoPlayerController.Play(contentData as ExternalVideoContent, renderTexture);
                    break;
                
                case ContentType.NDI:
                    StopAllPlayersExcept(ndiPlayerController);
                    await ndiPlayerController.Play(contentData as NDIContent, renderTexture);
                    break;
                
                case ContentType.Custom:
                    StopAllPlayersExcept(customContentPlayer);
                    await customContentPlayer.Play(contentData as CustomContentData, renderTexture);
                    break;
                
                case ContentType.Shader:
                    StopAllPlayersExcept(shaderPlayerController);
                    // The shader controller is the only one handed the resolution streams, and it
                    // receives them before Play starts.
                    shaderPlayerController.InjectionLayerCurrentResolution(currentResolutionX, currentResolutionY);
                    await shaderPlayerController.Play(contentData as ShaderContent, renderTexture);
                    break;

                case ContentType.Node:
                    // A null argument matches no controller, so all eight players listed in
                    // StopAllPlayersExcept are stopped. The node controller is not in that list
                    // and keeps running.
                    StopAllPlayersExcept(null);
                    if (nodeGraphPlayerController == null)
                    {
                        Debug.LogError("[ContentPlayer] NodeGraphPlayerController is not assigned (ContentPlayer プレハブに追加してアサインしてください)");
                        break;
                    }
                    await nodeGraphPlayerController.Play(contentData as NodeContent, renderTexture);
                    break;
            }
        }

        /// <summary>
        /// The object cast makes each comparison a plain reference check, bypassing
        /// UnityEngine.Object's overloaded equality. Stop is called on each of the eight listed
        /// controllers except the one passed in.
        /// </summary>
        private void StopAllPlayersExcept(UnityEngine.Component active)
        {
            if ((object)hapController != active) hapController.Stop();
            if ((object)unityVideoController != active) unityVideoController.Stop();
            if ((object)vlcController != active) vlcController.Stop();
            if ((object)imagePlayerController != active) imagePlayerController.Stop();
            if ((object)externalVideoPlayerController != active) externalVideoPlayerController.Stop();
            if ((object)ndiPlayerController != active) ndiPlayerController.Stop();
            if ((object)customContentPlayer != active) customContentPlayer.Stop();
            if ((object)shaderPlayerController != active) shaderPlayerController.Stop();
        }

        /// <summary>
        /// 再生中のコンテンツをすべて停止し、RenderTexture を解放・再生成する。
        /// </summary>
        /// <param name="renderTexture">解放・再生成する RenderTexture</param>
        public void StopAllContentPlayer(RenderTexture renderTexture)
        {
            // 実行中のロードの完了処理を無効にし、ロード完了扱いにする。
            contentLoadGeneration++;
            // Example: a load holding generation 3 is pending. This sets both counters to 4, so
            // that load's finally sees 3 != 4 and neither loads cues nor raises
            // OnContentLoadCompleted, while loop and cue editing are unblocked at once.
            loadedContentGeneration = contentLoadGeneration;
            ClearLoopRange();
            ResetHotCueState();
            hapController.Stop();
            unityVideoController.Stop();
            vlcController.Stop();
            imagePlayerController.Stop();
            externalVideoPlayerController.Stop();
            ndiPlayerController.Stop();
            customContentPlayer.Stop();
            shaderPlayerController.Stop();
            nodeGraphPlayerController?.Stop();
            // Release frees the texture's GPU memory and Create allocates it again with the same
            // settings, so the texture is ready for the next RenderContent.
            renderTexture.Release();
            renderTexture.Create();
        }

        /// <summary>
        /// 再生位置を取得する（0.0～1.0）
        /// </summary>
        public float GetPlaybackPosition()
        {
            // Checks Hap, then Unity video, then VLC. An active controller whose maximum is 0
            // falls through to the next check instead of returning. Example: Hap at 30 of 120
            // gives 0.25.
            if (hapController.isActive.Value)
            {
                var currentTime = hapController.seekTimeForView.Value;
                var maxTime = hapController.seekTimeMax.Value;
                if (maxTime > 0) return currentTime / maxTime;
            }
            
            if (unityVideoController.isActive.Value)
            {
                // Unity video is measured in frames: frame 150 of 600 gives 0.25. The float cast
                // makes the division fractional.
                var currentFrame = unityVideoController.seekFrameForView.Value;
                var maxFrame = unityVideoController.seekFrameMax.Value;
                if (maxFrame > 0) return (float)currentFrame / maxFrame;
            }
            
            if (vlcController.isActive.Value)
            {
                var currentTime = vlcController.seekTimeForView.Value;
                var maxTime = vlcController.seekTimeMax.Value;
                if (maxTime > 0) return currentTime / maxTime;
            }
            
            // Also returned when the active controller has no length yet, so callers cannot tell
            // that case from the very start.
            return 0f;
        }

        /// <summary>
        /// 再生時間の合計。現在アクティブな再生コントローラのみを参照する。<br/>
        /// Hap / VLC は seekTimeMax、Unity Video は <c>VideoPlayer.length</c>。それ以外は 0（タイムラインなし）。
        /// </summary>
        public float GetDuration()
        {
            // Unlike GetPlaybackPosition, the first active controller returns even when its value
            // is 0. Unity video reports VideoPlayer.length in seconds rather than its frame
            // maximum.
            if (hapController.isActive.Value)
            {
                return hapController.seekTimeMax.Value;
            }
            
            if (unityVideoController.isActive.Value)
            {
                return (float)unityVideoController.VideoPlayer.length;
            }
            
            if (vlcController.isActive.Value)
            {
                return vlcController.seekTimeMax.Value;
            }
            
            return 0f;
        }

        /// <summary>Duration の変化を UI へ通知するストリーム。対象素材への差し替えも検知する（初期値あり）。</summary>
        public IObservable<float> ObserveDuration()
        {
            // Any listed source recomputes GetDuration, whichever controller fired, and
            // DistinctUntilChanged drops repeats. StartWith uses the duration at the moment
            // ObserveDuration is called, not at subscription. For Unity video, OnPlay, isActive
            // and seekFrameMax changes trigger the reread of its length.
            var sources = new List<IObservable<Unit>>();
            if (hapController != null)
            {
                sources.Add(hapController.seekTimeMax.AsUnitObservable());
                sources.Add(hapController.OnPlayObservable);
                sources.Add(hapController.isActive.AsUnitObservable());
            }
            if (vlcController != null)
            {
                sources.Add(vlcController.seekTimeMax.AsUnitObservable());
                sources.Add(vlcController.OnPlayObservable);
                sources.Add(vlcController.isActive.AsUnitObservable());
            }
            if (unityVideoController != null)
            {
                sources.Add(unityVideoController.OnPlayObservable);
                sources.Add(unityVideoController.isActive.AsUnitObservable());
                sources.Add(unityVideoController.seekFrameMax.AsUnitObservable());
            }
            return sources.Merge().Select(_ => GetDuration()).StartWith(GetDuration()).DistinctUntilChanged();
        }

        /// <summary>
        /// 再生位置を設定する（0.0～1.0）
        /// </summary>
        public void SeekTo(float normalizedPosition)
        {
            // The clamped fraction is scaled by the active controller's maximum. For Unity video
            // the product is truncated to a whole frame, e.g. 0.5 of 599 frames seeks to frame
            // 299. With no timeline controller active, nothing happens.
            normalizedPosition = Mathf.Clamp01(normalizedPosition);
            
            if (hapController.isActive.Value)
            {
                var maxTime = hapController.seekTimeMax.Value;
                hapController.Seek(normalizedPosition * maxTime);
            }
            else if (unityVideoController.isActive.Value)
            {
                var maxFrame = unityVideoController.seekFrameMax.Value;
                unityVideoController.Seek((long)(normalizedPosition * maxFrame));
            }
            else if (vlcController.isActive.Value)
            {
                var maxTime = vlcController.seekTimeMax.Value;
                vlcController.Seek(normalizedPosition * maxTime);
            }
        }

        /// <summary>区間ループが有効か（開始 ≥0、終了 &gt; 開始）。終了 -1 = 開始のみ指定済み</summary>
        public bool IsLoopRangeActive => LoopRange.Value.x >= 0f && LoopRange.Value.y > LoopRange.Value.x;

        /// <summary>終了時刻未設定（開始のみ指定済み）のポイントループ状態</summary>
        public bool IsLoopArmed => LoopRange.Value.x >= 0f && LoopRange.Value.y < 0f;

        /// <summary>ポイントループ開始時刻を設定し、終了マーク待ちにする</summary>
        public void SetLoopStart(float start)
        {
            // A y of -1 arms the loop without activating it, so Update ignores it until
            // MarkLoopEndHere or SetLoopRange supplies an end.
            if (RejectLoopRange()) return;
            this.LoopRange.Value = new Vector2(Mathf.Clamp01(start), -1f);
            loopSeekSettleCountdown = 0;
        }

        /// <summary>
        /// Returns true with a warning while a load is pending, or when the current content has no
        /// HotCues list. The second case covers every type except Hap, Unity video and VLC, because
        /// GetCurrentContentData returns null for them.
        /// </summary>
        private bool RejectLoopRange()
        {
            if (!HasSeekableTimeline)
            {
                Debug.LogWarning("[ContentPlayer] 時間軸を持たないコンテンツには区間ループを設定できません");
                return true;
            }
            if (!IsContentLoadSettled)
            {
                Debug.LogWarning("[ContentPlayer] 素材のロード中は区間ループを設定できません");
                return true;
            }
            return false;
        }

        /// <summary>区間ループ範囲を設定する（start/end は 0.0～1.0、start &lt; end。同値/逆転は解除）</summary>
        public void SetLoopRange(float start, float end)
        {
            if (RejectLoopRange()) return;
            start = Mathf.Clamp01(start);
            end = Mathf.Clamp01(end);
            // Equal or reversed bounds after clamping clear the loop instead of being swapped.
            // Examples: (0.8, 0.3), or (1.2, 1.5), which clamps to (1, 1).
            if (start >= end)
            {
                ClearLoopRange();
                return;
            }
            this.LoopRange.Value = new Vector2(start, end);
            loopSeekSettleCountdown = 0;
        }

        /// <summary>
        /// Has none of the timeline and load checks that guard setting a range. RenderContent and
        /// StopAllContentPlayer use it to drop the previous content's loop.
        /// </summary>
        public void ClearLoopRange()
        {
            this.LoopRange.Value = new Vector2(-1f, -1f);
            loopSeekSettleCountdown = 0;
        }

        public void MarkLoopStartHere()
        {
            SetLoopStart(GetPlaybackPosition());
        }

        /// <summary>現在位置を終点として区間ループを確定する（開始より前なら入れ替え）。区間ループ中なら解除する</summary>
        public void MarkLoopEndHere()
        {
            // Example: a start marked at 0.7 with playback now at 0.3 gives (0.3, 0.7). Marking at
            // the start's own position gives equal bounds, which SetLoopRange treats as clearing.
            if (IsLoopRangeActive)
            {
                 ClearLoopRange();
                return;
            }
            if (!IsLoopArmed) return;
            var start = LoopRange.Value.x;
            var end = GetPlaybackPosition();
            SetLoopRange(Mathf.Min(start, end), Mathf.Max(start, end));
        }

        /// <summary>区間ループ：再生位置が区間外に出たら、順再生は開始へ、逆再生は終点へ戻す</summary>
        private int loopSeekSettleCountdown;
        /// <summary>
        /// Every loop setter resets the countdown to 0. After each loop seek, Update waits this
        /// many frames before checking the position again, which gives the seek time to show in the
        /// reported position.
        /// </summary>
        private const int LoopSeekSettleFrames = 4;

        private void Update()
        {
            if (!IsLoopRangeActive) return;

            // Clears the range when no Hap, Unity video or VLC content is current.
            if (GetCurrentContentData() == null)
            {
                ClearLoopRange();
                return;
            }

            // After a jump the countdown runs 4, 3, 2, 1 over four frames, and the range check
            // resumes on the fifth Update.
            if (loopSeekSettleCountdown > 0)
            {
                loopSeekSettleCountdown--;
                return;
            }

            var range = LoopRange.Value;
            // Example with range (0.2, 0.6): playing forward and reaching 0.6 seeks to 0.2. At
            // rate -1, reaching 0.19 seeks to 0.6. Paused at rate 1 at 0.1, it seeks to 0.2.
            var position = GetPlaybackPosition();

            // The end is exclusive in forward playback, so reaching exactly range.y counts as
            // outside and triggers the jump. In reverse playback range.y itself counts as inside.
            if (position >= range.x && (position < range.y || (GetRate() < 0f && position <= range.y)))
            {
                return;
            }

            // In reverse playback the jump goes to the end, and at a rate of 0 or more it goes to
            // the start. Jumping to range.y lands on the end, which the check above treats as
            // inside while the rate stays negative.
            SeekTo(GetRate() < 0f ? range.y : range.x);
            // Set after every jump, so if a seek does not land inside the range the jump is
            // retried only every fifth frame.
            loopSeekSettleCountdown = LoopSeekSettleFrames;
        }

        /// <summary>
        /// Each slot starts at -1. IsValidCueIndex and the save loop use the same literal 8 as this
        /// array size.
        /// </summary>
        private static ReactiveProperty<float>[] CreateHotCueProperties()
        {
            var properties = new ReactiveProperty<float>[8];
            for (int i = 0; i < properties.Length; i++)
                properties[i] = new ReactiveProperty<float>(-1f);
            return properties;
        }

        private static bool IsValidCueIndex(int index) => index >= 0 && index < 8;

        /// <summary>ホットキュー位置（0～1、未設定 -1）のストリーム。参照できない場合は null</summary>
        public IReadOnlyReactiveProperty<float> ObserveHotCue(int index) => IsValidCueIndex(index) ? hotCuePositions[index] : null;

        /// <summary>ホットキュー位置を取得（0～1、未設定 -1）</summary>
        public float GetHotCue(int index) => IsValidCueIndex(index) ? hotCuePositions[index].Value : -1f;

        /// <summary>ホットキュー位置を保存し、コンテンツの JSON へ書き戻す</summary>
        public void SetHotCue(int index, float position)
        {
            // Invalid indexes, pending loads and content without HotCues are ignored. Otherwise
            // the clamped value is stored and all eight slots are written back to the cache.
            if (!IsValidCueIndex(index)) return;
            if (!CanEditHotCues) return;
            hotCuePositions[index].Value = Mathf.Clamp01(position);
            SaveHotCuesToContent();
        }

        /// <summary>時間軸（タイムライン表示・seek 対象）を持つコンテンツか。Shader / Custom / Node 等は false</summary>
        public bool HasSeekableTimeline => GetCurrentContentData()?.HotCues != null;

        private bool IsContentLoadSettled => loadedContentGeneration == contentLoadGeneration;
        public IObservable<Unit> OnContentLoadCompleted => onContentLoadCompleted;

        /// <summary>
        /// Gates every hot-cue edit and also FireHotCue, so even seeking to a stored cue is refused
        /// while a load is pending.
        /// </summary>
        private bool CanEditHotCues => IsContentLoadSettled && HasSeekableTimeline;

        /// <summary>ホットキューを未設定に戻す</summary>
        public void ClearHotCue(int index)
        {
            if (!IsValidCueIndex(index) || !CanEditHotCues) return;
            hotCuePositions[index].Value = -1f;
            SaveHotCuesToContent();
        }

        /// <summary>ホットキューを実行する。位置記録済みならシーク（true）、未設定なら現在位置を記録（false）</summary>
        public bool FireHotCue(int index)
        {
            // Example: slot 2 holds 0.4, so firing seeks there and returns true. Slot 3 holds -1,
            // so firing stores the current position, saves it, and returns false.
            if (!IsValidCueIndex(index) || !CanEditHotCues) return false;
            float pos = hotCuePositions[index].Value;
            if (pos >= 0f)
            {
                SeekTo(pos);
                return true;
            }

            // 空スロットには現在位置を記録する。
            SetHotCue(index, GetPlaybackPosition());
            return false;
        }

        private void ResetHotCueState()
        {
            for (int i = 0; i < hotCuePositions.Length; i++)
                hotCuePositions[i].Value = -1f;
        }

        /// <summary>
        /// Copies at most eight entries. A five-entry list fills slots 0 to 4 and leaves 5 to 7 at
        /// -1, and entries past the eighth are ignored.
        /// </summary>
        private void LoadHotCuesFromContent()
        {
            ResetHotCueState();
            var hotCues = GetCurrentContentData()?.HotCues;
            if (hotCues == null) return;
            for (int i = 0; i < hotCuePositions.Length && i < hotCues.Count; i++)
                hotCuePositions[i].Value = hotCues[i].position;
        }

        private void SaveHotCuesToContent()
        {
            // Rechecks the settled state so this method does not write while a load is pending.
            if (!IsContentLoadSettled) return;
            var content = GetCurrentContentData();
            var hotCues = content?.HotCues;
            if (hotCues == null) return;

            // 配列が8要素に満たない場合を補完
            while (hotCues.Count < 8)
                hotCues.Add(new HotCueData { position = -1f, colorIndex = hotCues.Count });

            // Before this loop the list was padded with -1 entries up to eight, e.g. a five-entry
            // list gains entries 5, 6 and 7. Each slot's position is then copied in and its
            // colorIndex is rewritten to the slot index.
            for (int i = 0; i < 8; i++)
            {
                hotCues[i].position = hotCuePositions[i].Value;
                hotCues[i].colorIndex = i;
            }

            // キャッシュの JSON へ書き戻す
            string path = ContentPathManager.contentCacheFolder + content.uniqueName + ".json";
            try
            {
                // JsonUtility serializes the whole content object, not just its cues. A failure is
                // logged and not rethrown, and the in-memory cues and HotCues list keep their new
                // values.
                AtomicJsonFile.Write(path, JsonUtility.ToJson(content));
            }
            catch (Exception exception)
            {
                Debug.LogError($"[HotCue] キャッシュ書き込みに失敗: {path}\n{exception}");
            }
        }

        /// <summary>
        /// 現在再生中のコンテンツデータを取得
        /// </summary>
        public PolymorphicContentData GetCurrentContentData()
        {
            // Uses the same Hap, Unity video, VLC order as the other queries but skips an active
            // controller whose data is null. Every other content type yields null, which
            // HasSeekableTimeline and Update depend on.
            if (hapController.isActive.Value && hapController.HapContentData != null)
            {
                return hapController.HapContentData;
            }
            
            if (unityVideoController.isActive.Value && unityVideoController.VideoContent != null)
            {
                return unityVideoController.VideoContent;
            }
            
            if (vlcController.isActive.Value && vlcController.VLCContentData != null)
            {
                return vlcController.VLCContentData;
            }
            
            return null;
        }

        /// <summary>現在再生中のローカルメディアのファイルパス。取得不能時は null</summary>
        public string GetCurrentContentFilePath()
        {
            // Null when no Hap, Unity video or VLC content is current.
            return GetCurrentContentData()?.SourceFilePath;
        }

        // 音声対応の判定に使うフラグ（UnityVideo は audioAvailable、VLC は isActive）。Hap / 外部入力 / 静止画 /
        // カスタム / シェーダー等は音声を持たないため対象外。
        private List<ReactiveProperty<bool>> AudioCapableActiveFlags()
        {
            // 現状は UnityVideo と VLC の固定なので、前回キャッシュがあればそれを返す。
            if (audioCapableActiveFlags.Count > 0) return audioCapableActiveFlags;
            // The two flags differ in meaning: Unity video contributes audioAvailable, while VLC
            // contributes isActive, so any active VLC content counts as audio-capable. If both
            // controllers are missing, the list stays empty and is rebuilt on every call.
            if (unityVideoController != null) audioCapableActiveFlags.Add(unityVideoController.audioAvailable);
            if (vlcController != null) audioCapableActiveFlags.Add(vlcController.isActive);
            return audioCapableActiveFlags;
        }

        /// <summary>いずれかのコントローラが音声対応かつアクティブなら true。</summary>
        public bool SupportsAudio()
        {
            // False when the list is empty.
            var flags = AudioCapableActiveFlags();
            for (int i = 0; i < flags.Count; i++)
                if (flags[i].Value) return true;
            return false;
        }

        /// <summary>音声対応可否の変化を流す（同値は抑制）。</summary>
        public IObservable<bool> ObserveAudioAvailability()
        {
            var flags = AudioCapableActiveFlags();
            var sources = new IObservable<bool>[flags.Count];
            for (int i = 0; i < flags.Count; i++) sources[i] = flags[i];   // ReactiveProperty は IObservable<bool> を直接担う
            // Each ReactiveProperty emits its current value on subscribe, so subscribers get an
            // initial result. Every emission recomputes SupportsAudio over all flags instead of
            // using the emitted value.
            return sources.Merge().Select(_ => SupportsAudio()).DistinctUntilChanged();
        }

        /// <summary>ミュートを設定する</summary>
        public void SetMuted(bool muted)
        {
            // Sets the flag on both Unity video and VLC whether or not they are active, so it is
            // already in place on whichever becomes active. Hap has no mute here.
            ApplyAudioStateToAllControllers(muted, null);
        }

        /// <summary>ミュート状態を取得</summary>
        public bool GetMuted()
        {
            // Reports muted when neither Unity video nor VLC is active, which includes Hap
            // content.
            if (unityVideoController.isActive.Value)
            {
                return unityVideoController.isMuted.Value;
            }
            
            if (vlcController.isActive.Value)
            {
                return vlcController.isMuted.Value;
            }
            
            return true;
        }

        /// <summary>音量を設定する（0.0～1.0）</summary>
        public void SetVolume(float vol)
        {
            // Clamped before being stored on both controllers, e.g. 1.3 becomes 1.
            ApplyAudioStateToAllControllers(null, Mathf.Clamp01(vol));
        }

        /// <summary>Video / VLC 両コントローラへミュート・音量を反映する（null の項目は変更しない）</summary>
        private void ApplyAudioStateToAllControllers(bool? muted, float? volume)
        {
            // A null argument leaves that setting untouched, so SetMuted and SetVolume can share
            // this method without overwriting each other's value.
            if (unityVideoController != null)
            {
                if (muted != null) unityVideoController.isMuted.Value = muted.Value;
                if (volume != null) unityVideoController.volume.Value = volume.Value;
            }
            if (vlcController != null)
            {
                if (muted != null) vlcController.isMuted.Value = muted.Value;
                if (volume != null) vlcController.volume.Value = volume.Value;
            }
        }

        /// <summary>音量を取得（0.0～1.0）</summary>
        public float GetVolume()
        {
            // Returns 0 when neither Unity video nor VLC is active, including for Hap content.
            if (unityVideoController.isActive.Value)
            {
                return unityVideoController.volume.Value;
            }
            
            if (vlcController.isActive.Value)
            {
                return vlcController.volume.Value;
            }
            
            return 0f;
        }

        /// <summary>再生</summary>
        public void Play()
        {
            // Only the first active controller in Hap, Unity video, VLC order receives the flag.
            // Nothing happens for other content types.
            if (hapController.isActive.Value)
            {
                hapController.isPlayback.Value = true;
            }
            else if (unityVideoController.isActive.Value)
            {
                unityVideoController.isPlayback.Value = true;
            }
            else if (vlcController.isActive.Value)
            {
                vlcController.isPlayback.Value = true;
            }
        }

        /// <summary>一時停止</summary>
        public void Pause()
        {
            if (hapController.isActive.Value)
            {
                hapController.isPlayback.Value = false;
            }
            else if (unityVideoController.isActive.Value)
            {
                unityVideoController.isPlayback.Value = false;
            }
            else if (vlcController.isActive.Value)
            {
                vlcController.isPlayback.Value = false;
            }
        }

        /// <summary>再生中かどうか</summary>
        public bool IsPlaying()
        {
            // VLC is checked last, so false comes back when none of the three is active.
            if (hapController.isActive.Value)
            {
                return hapController.isPlayback.Value;
            }
            
            if (unityVideoController.isActive.Value)
            {
                return unityVideoController.isPlayback.Value;
            }
            
            return vlcController.isActive.Value && vlcController.isPlayback.Value;
        }

        /// <summary>再生速度を設定する</summary>
        public void SetRate(float rate)
        {
            // Stored without clamping. Its sign decides which bound Update seeks to when playback
            // leaves a loop range.
            if (hapController.isActive.Value)
            {
                hapController.videoSpeed.Value = rate;
            }
            else if (unityVideoController.isActive.Value)
            {
                unityVideoController.videoSpeed.Value = rate;
            }
            else if (vlcController.isActive.Value)
            {
                vlcController.videoSpeed.Value = rate;
            }
        }

        /// <summary>再生速度を取得</summary>
        public float GetRate()
        {
            if (hapController.isActive.Value)
            {
                return hapController.videoSpeed.Value;
            }
            
            if (unityVideoController.isActive.Value)
            {
                return unityVideoController.videoSpeed.Value;
            }
            
            if (vlcController.isActive.Value)
            {
                return vlcController.videoSpeed.Value;
            }
            
            // With nothing active, a rate of 1 means Update treats the direction as forward.
            return 1.0f;
        }

        /// <summary>ループを設定する（アクティブな動画プレイヤー側に適用）</summary>
        public void SetLoop(bool loop)
        {
            // Applies to every existing Unity video and Hap player, not only the active one. VLC
            // is not touched.
            if (unityVideoController.VideoPlayer != null)
            {
                unityVideoController.VideoPlayer.isLooping = loop;
            }

            if (hapController.HapPlayer != null)
            {
                hapController.HapPlayer.loop = loop;
            }
        }

        /// <summary>ループ状態を取得</summary>
        public bool GetLoop()
        {
            // VLC and every other type report false here, although Awake forwards VLC's
            // reached-end as Loop.
            if (hapController.isActive.Value && hapController.HapPlayer != null)
            {
                return hapController.HapPlayer.loop;
            }
            
            if (unityVideoController.isActive.Value && unityVideoController.VideoPlayer != null)
            {
                return unityVideoController.VideoPlayer.isLooping;
            }
            
            return false;
        }
        
        /// <summary>コンテンツのサイズを取得（利用可能な場合のみ）</summary>
        public Vector2Int GetContentSize()
        {
            // Hap and Unity video sizes come from their current textures and are skipped until a
            // texture exists. VLC reports its own size.
            if (hapController.isActive.Value && hapController.HapPlayer != null && hapController.HapPlayer.texture != null)
            {
                return new Vector2Int(hapController.HapPlayer.texture.width, hapController.HapPlayer.texture.height);
            }
            
            if (unityVideoController.isActive.Value && unityVideoController.VideoPlayer != null && unityVideoController.VideoPlayer.texture != null)
            {
                return new Vector2Int(unityVideoController.VideoPlayer.texture.width, unityVideoController.VideoPlayer.texture.height);
            }
            
            if (vlcController.isActive.Value)
            {
                return vlcController.GetContentSize();
            }
            
            // 画像プレイヤーのサイズチェック
            var imageSize = imagePlayerController.GetContentSize();
            // The image controller is asked without checking whether it is active, and its size
            // counts only when both sides are positive. Otherwise the result is (0, 0).
            if (imageSize.x > 0 && imageSize.y > 0)
            {
                return imageSize;
            }
            
            return Vector2Int.zero;
        }
        
        /// <summary>現在アクティブなコントローラのコンテンツタイプを取得（Hap/Video/VLC/Null）</summary>
        public ContentType GetActiveContentType()
        {
            // Only the three timeline controllers are detected, so Image, Spout, NDI, Custom,
            // Shader and Node content report ContentType.Null here even while playing.
            if (hapController.isActive.Value) return ContentType.Hap;
            if (unityVideoController.isActive.Value) return ContentType.Video;
            if (vlcController.isActive.Value) return ContentType.VLC;
            
            return ContentType.Null;
        }
    }
}
