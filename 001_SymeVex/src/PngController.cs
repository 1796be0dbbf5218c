/*
 * Loads a PNG file from disk and draws it, scaled, into a render texture sized to the layer. Awake
 * creates the texture. SetPngURL reads the file, decodes it into a temporary texture, blits it
 * into the render texture and destroys the temporary one. SetClearImage destroys the render
 * texture, so SetUpImage must run again before another load.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.IO;


public class PngController : MonoBehaviour
{
    [SerializeField]
    private LayerSettingsManager layerSettingsManager;
    [SerializeField]
    private int x_width;
    [SerializeField]
    private int y_height;
    [SerializeField]
    private string pngPath;
    [SerializeField]
    private RenderTexture renderTexture;
    public RenderTexture PngRenderTexture
    {
        get { return renderTexture; }
        private set { renderTexture = value; }
    }


    private void Awake()
    {
        x_width = layerSettingsManager.Local_x_width;
        y_height = layerSettingsManager.Local_y_height;
      
        SetUpImage();
    }

    private void Update()
    {

    }

    public void SetClearImage()
    {
        Destroy(renderTexture);
    }

    public void SetUpImage()
    {
        renderTexture = new RenderTexture(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        renderTexture.Create();
    }


    public void SetPngURL(string filePath)
    {
        pngPath = filePath;
        SetPngToRenderTexture();
    }

    void SetPngToRenderTexture()
    {
        // LoadImage resizes the texture to the file's own dimensions, so the blit stretches the
        // image to fill the layer size.
        Texture pngTexture = ReadTexture(pngPath, x_width, y_height);

        Graphics.Blit(pngTexture, renderTexture);
        Destroy(pngTexture);
    }


    Texture ReadTexture(string path, int width, int height)
    {
        byte[] data = ReadPngFile(path);
        Texture2D texture2D = new Texture2D(width, height);
        texture2D.LoadImage(data);
        return texture2D;
    }

    byte[] ReadPngFile(string path)
    {
        // Reads the whole file in one call, and a missing file throws from the FileStream
        // constructor.
        BinaryReader binaryReader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
        byte[] bin = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
        binaryReader.Close();
        return bin;
    }




}
