/*
 * Drives a soft mask over the layer. It sizes its RectTransform to the layer, keeps the mask image
 * and both SoftMask components off until toggled on, and builds the mask sprite from a PNG file.
 * The three components are switched on and off together.
 */
using UnityEngine;
using UnityEngine.UI;
using Coffee.UISoftMask;

public class SoftMaskController : MonoBehaviour
{
    [SerializeField]
    private LayerSettingsManager layerSettingsManager;
    [SerializeField]
    private int x_width;
    [SerializeField]
    private int y_height;

    [SerializeField]
    private RectTransform thisRectTransform;
    [SerializeField]
    private Image maskImage;
    [SerializeField]
    private SoftMask softMask;
    [SerializeField]
    private SoftMaskable softMaskable;

   
    private void Awake()
    {
        x_width = layerSettingsManager.Local_x_width;
        y_height = layerSettingsManager.Local_y_height;
        Vector2 sizeDelta = thisRectTransform.sizeDelta;
        // Only the size changes, while anchors and position stay as set in the scene.
        sizeDelta = new Vector2(x_width, y_height);
        thisRectTransform.sizeDelta = sizeDelta;

    }

    private void Start()
    {
        // Masking is off at start until ToggleSoftMask(true) is called.
        maskImage.enabled = false;
        softMask.enabled = false;
        softMaskable.enabled = false;

        
    }

    private void Update()
    {
        
    }

    public void ToggleSoftMask(bool b)
    {
        if(b == true)
        {
            EnableSoftMask();
        }
        else
        {
            DisableSoftMask();
        }
    }

    void EnableSoftMask()
    {
        maskImage.enabled = true;
        softMaskable.enabled = true;
        softMask.enabled = true;
    }

    void DisableSoftMask()
    {
        maskImage.enabled = false;
        softMaskable.enabled = false;
        softMask.enabled = false;
    }



    public void SetMaskIMageFromPng(string pngPath)
    {
        Texture texture2D = ReadTexture(pngPath, x_width, y_height);
        Texture2D tex = texture2D.ToTexture2D();

        RenderTexture srcTexture = new RenderTexture(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        // The blit rescales the decoded PNG to the layer size, whatever the image's own
        // dimensions.
        Graphics.Blit(tex, srcTexture);

        
        // ReadPixels copies from the active render texture, so it must be set before the read and
        // cleared afterwards.
        RenderTexture.active = srcTexture;
        Texture2D dstTexture = new Texture2D(x_width, y_height, TextureFormat.ARGB32, false, false);
        dstTexture.ReadPixels(new Rect(0, 0, srcTexture.width, srcTexture.height), 0, 0);
        dstTexture.Apply();

        // The sprite covers the whole texture, with its pivot at the bottom-left corner.
        maskImage.sprite = Sprite.Create(dstTexture, new Rect(0, 0, x_width, y_height), Vector2.zero);

        RenderTexture.active = null;

        srcTexture.Release();

        Destroy(tex);

    }

    Texture ReadTexture(string path, int width, int height)
    {
        byte[] data = ReadPngFile(path);
        Texture2D tex = new Texture2D(width, height);
        tex.LoadImage(data); //..this will auto-resize the texture dimensions.
        return tex;
    }

    byte[] ReadPngFile(string path)
    {
        var bin = new System.IO.BinaryReader(
                    new System.IO.FileStream(path,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read
            ));
        byte[] values = bin.ReadBytes((int)bin.BaseStream.Length);
        bin.Close();
        return values;
    }



}
