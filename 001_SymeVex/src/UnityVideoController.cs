/*
 * Plays a video file through Unity's VideoPlayer into a render texture sized to the layer. It
 * keeps a frame-based seek bar and a seconds label in step with playback. Awake builds the texture
 * and binds the VideoPlayer on this GameObject. SetVideoURL prepares and starts a file, while
 * pause, speed and seek go straight to the player.
 */
using UnityEngine;
using UnityEngine.Video;
using TMPro;
using UnityEngine.UI;
using System;

public class UnityVideoController : MonoBehaviour
{
    [SerializeField]
    private LayerSettingsManager layerSettingsManager;
    [SerializeField]
    private int x_width;
    [SerializeField]
    private int y_height;
    [SerializeField]
    private string videopath;
    [SerializeField]
    private RenderTexture renderTexture;
    public RenderTexture VideoRenderTexture { get { return renderTexture; } private set { renderTexture = value; } }

    [SerializeField]
    private VideoPlayer videoPlayer;


//UIを実装するために参照するやつ2ここから
    [Header("UIを実装するために参照するやつ2")]
    [SerializeField]
    private TMP_Text timeText;
    [SerializeField]
    private Slider seekBar;
    public bool isSeekBarUsed = false;
//UIを実装するために参照するやつ2ここまで


    [Header("UIView")]
    [SerializeField]
    private float videoSpeed = 1f;


    private void Awake()
    {
        x_width = layerSettingsManager.Local_x_width;
        y_height = layerSettingsManager.Local_y_height;

        SetupVideoPlayer();
    }



    private void Update()
    {

        // The seek bar runs in frames here, not seconds, so Seek expects a frame number.
        seekBar.maxValue = videoPlayer.frameCount;
        if (isSeekBarUsed == false)
        {
            seekBar.SetValueWithoutNotify(videoPlayer.frame);
        }

        timeText.text = (Math.Round(videoPlayer.time, 2)).ToString();

    }

    public void SetClearVideoPlayer()
    {
        Destroy(renderTexture);
    }

    public void SetupVideoPlayer()
    {
        // Subscribes only when a player is already assigned, and the component is then fetched
        // from this GameObject either way.
        if (videoPlayer != null)
            videoPlayer.prepareCompleted += VideoPlayer_Prepared;

        renderTexture = new RenderTexture(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        renderTexture.Create();
        
        videoPlayer = gameObject.GetComponent<VideoPlayer>();
        videoPlayer.targetTexture = renderTexture;

        // 事前準備スタート（ここで準備中フラグが立つ）
        videoPlayer.Prepare();
    }


    private void VideoPlayer_Prepared(VideoPlayer vp)
    {
        // Sets the bar's range once the frame count is known.
        seekBar.maxValue = vp.frameCount;
        // （動画の総フレーム数を1回登録できれば良いので
        // Preparedのイベントを登録解除します）
        videoPlayer.prepareCompleted -= VideoPlayer_Prepared;
    }

    public void SetVideoURL(string filePath)
    {
        videopath = filePath;
        videoPlayer.url = videopath;
        
        // 再生準備スタート（ここで準備中フラグが立つ）
        videoPlayer.Prepare();
        Play();

    }

    public void Play()
    {
        videoPlayer.Play();
    }

    void Pause()
    {
        // Calling Pause when the video is not playing does nothing.
        if(videoPlayer.isPlaying == true)
        {
        videoPlayer.Pause();
        }
    }

    public void ChangeVideoSpeed(float value)
    {
        // Rounds to two decimals with halves going away from zero, so 0.125 becomes 0.13.
        float roundedValue_videoSpeed = (float)Math.Round(value, 2, MidpointRounding.AwayFromZero);
        videoSpeed = roundedValue_videoSpeed;
        
        videoPlayer.playbackSpeed = videoSpeed;
    }

    public void Seek(float frame)
    {
        // The cast truncates toward zero, so 12.7 seeks to frame 12.
        videoPlayer.frame = (long)frame;
    }

    public void TogglePlayOrPause(bool b)
    {
        if (b == true)
        {
            Play();
        }
        else
        {
            Pause();
        }
    }
}
