/*
 * Copies any Texture into a new RGBA32 Texture2D without mipmaps by blitting it into a temporary
 * RenderTexture and reading the pixels back.
 */
using UnityEngine;

public static class TextureExt
{
    public static Texture2D ToTexture2D(this Texture self)
    {
        int x = self.width;
        int y = self.height;

        var format = UnityEngine.TextureFormat.RGBA32;

        // Texture2D型のTextureを作る
        var texture2D = new Texture2D(x, y, format, false);

        // 一旦現在のRenderTextureを保持しておく(のちに書き戻す)
        var preRenderTexture = RenderTexture.active;

        // TextureをRenderTextureに変換する
        var renderTexture = new RenderTexture(x, y, 32);
        Graphics.Blit(self, renderTexture);

        // ReadPixels reads from the active RenderTexture, so it is switched here and restored
        // right after.
        RenderTexture.active = renderTexture;
        var rect = new Rect(0, 0, renderTexture.width, renderTexture.height);

        // ReadPixelsはアクティブなRenderTextureからテクスチャを読み込む
        texture2D.ReadPixels(rect, 0, 0);
        // Apply uploads the read pixels so the returned texture can be drawn.
        texture2D.Apply();

        // 一番最初に保持したRenderTextureを復元
        RenderTexture.active = preRenderTexture;

        // RenderTextureを正しく破棄する(しないとメモリリークになる)
        renderTexture.Release();
        Object.Destroy(renderTexture);

        return texture2D;
    }
}
