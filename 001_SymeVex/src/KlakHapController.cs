/*
 * Plays a HAP video file into a render texture sized to its layer, and keeps a seek bar and a time
 * label in step with playback. Awake reads the layer size and builds the texture. SetVideoURL
 * swaps in a fresh HapPlayer bound to that texture. Pause, resume and speed changes all work
 * through the player's speed, and videoSpeed remembers the last chosen rate. Update reads the
 * player each frame to drive the UI, and Seek writes a time back to it.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Klak.Hap;

public class KlakHapController : MonoBehaviour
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
    public RenderTexture VideoRenderTexture
    {
        get { return renderTexture; }
        private set { renderTexture = value; }
    }

    [SerializeField]
    private HapPlayer hapPlayer;

    [Header("UIView")]
    [SerializeField]
    private float videoSpeed = 1f;

//UIを実装するために参照するやつ2ここから
    [Header("UIを実装するために参照するやつ2")]
    [SerializeField]
    private TMP_Text timeText;
    [SerializeField]
    private Slider seekBar;
    public bool isSeekBarUsed = false;
//UIを実装するために参照するやつ2ここまで

    private void Awake()
    {
        // The size comes from the layer's LayerSettingsManager, which fills it from GlobalSettings
        // in its own Awake.
        x_width = layerSettingsManager.Local_x_width;
        y_height = layerSettingsManager.Local_y_height;

        SetupVideoPlayer();
    }

    public void SetClearVideoPlayer()
    {
        Destroy(renderTexture);
    }

    public void SetupVideoPlayer()
    {
        renderTexture = new RenderTexture(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        renderTexture.Create();

        // The old player is removed and a new, disabled one is added, so nothing plays until a
        // path is opened.
        Destroy(hapPlayer);
        hapPlayer = gameObject.AddComponent<HapPlayer>();
        hapPlayer.targetTexture = renderTexture;
        hapPlayer.enabled = false;
    }


    public void SetVideoURL(string filePath)
    {
        videopath = filePath;
        Play();
    }

    private void Play()
    {
        // A fresh HapPlayer is added for each file instead of reopening the existing one, and it
        // writes into the same render texture.
        Destroy(hapPlayer);
        hapPlayer = gameObject.AddComponent<HapPlayer>();
        hapPlayer.targetTexture = renderTexture;
        hapPlayer.Open(videopath, HapPlayer.PathMode.Absolute);

        // Reapplies the stored speed, so a new file starts at the last chosen rate even if the
        // previous file was paused.
        ChangeVideoSpeed(videoSpeed);
    }

    private void Resume()
    {
        hapPlayer.speed = videoSpeed;
    }

    private void Pause()
    {
        // Only the player's speed is zeroed, so videoSpeed still holds the rate that Resume
        // restores.
        hapPlayer.speed = 0;
    }

    public void TogglePlayOrPause(bool b)
    {
        if (b == true)
        {
            Resume();
        }
        else
        {
            Pause();
        }
    }

    public void ChangeVideoSpeed(float value)
    {
        // Rounds to two decimals with halves going away from zero, so 0.125 becomes 0.13. Setting
        // a speed while paused starts playback again.
        float roundedValue_videoSpeed = (float)Math.Round(value, 2, MidpointRounding.AwayFromZero);
        videoSpeed = roundedValue_videoSpeed;
        
        hapPlayer.speed = videoSpeed;
    }

    private void Update()
    {
        // Runs only once a stream is open and its duration is known.
        if(hapPlayer.streamDuration > 0)
        {
        seekBar.maxValue = (float)hapPlayer.streamDuration;
        // Wraps the playing time into a single loop: a time of 12.5 with a duration of 10 gives
        // 2.5.
        float currentTime = (float)hapPlayer.time % (float)hapPlayer.streamDuration;
        // The bar is left alone while the user drags it, and SetValueWithoutNotify keeps this
        // write from raising the slider's change event.
        if (isSeekBarUsed == false)
        {
            seekBar.SetValueWithoutNotify(currentTime);
        }
        timeText.text = (Math.Round(currentTime, 2)).ToString();
        }

    }

public void Seek(float time)
{
    // Time is in seconds, the same unit the seek bar range uses here.
    hapPlayer.time = time;
}

}
