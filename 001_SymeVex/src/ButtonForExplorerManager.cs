/*
 * A thumbnail button for one material in the explorer list. SetUpImage loads the material's JPEG
 * thumbnail into this object's RawImage and renames the object after the material. OnClick passes
 * the MaterialInformation to the ExplorerButtonReceiver found in Start. The pointer enter and exit
 * handlers record hover, and Update polls every frame: while hovered with the right mouse button
 * held, it reloads the material's JSON through MatInfoUpdater and then the thumbnail. The
 * isChanging flag spans the async reload and the delay after it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.IO;
using Cysharp.Threading;
using Cysharp.Threading.Tasks;


public class ButtonForExplorerManager : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] public MaterialInformation materialInformation;
    [SerializeField] private ExplorerButtonReceiver explorerButtonReceiver;
    [SerializeField] private MatInfoUpdater matInfoUpdater;

    private bool isEnter = false;
    /// <summary>
    /// Set while a reload is in flight, so holding the right button does not start a new reload
    /// every frame; it is cleared only after the 200 ms delay.
    /// </summary>
    private bool isChanging;

    private Texture texture;

    public void SetUpImage()
    {
        // The 100 by 100 size is only the starting size, because Texture2D.LoadImage resizes the
        // texture to the decoded JPEG.
        texture = ReadTextureFromJpg(materialInformation.ThumbnailPath, 100, 100);
        this.gameObject.GetComponent<RawImage>().texture = texture;
        this.gameObject.name = materialInformation.Name;
    }

    void Start()
    {
        // These are looked up by scene object name and replace any serialized reference, so both
        // named objects must exist when Start runs.
        explorerButtonReceiver = GameObject.Find("ExplorerButtonReceiver").GetComponent<ExplorerButtonReceiver>();
        matInfoUpdater = GameObject.Find("MatInfoUpdater").GetComponent<MatInfoUpdater>();
    }

    //マテリアル情報をボタンリシーバーへ
    public void OnClick()
    {
        //ボタンが押されたらマテリアル情報を送る
        explorerButtonReceiver.UpdateMatInfoFromButton(materialInformation);
    }

    //ここからホバー時
    //リロード機能

    public void OnPointerEnter(PointerEventData eventData)
    {
        isEnter = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isEnter = false;
    }

    /// <summary>
    /// An async void Update keeps running across frames; later frames return early at the
    /// isChanging check until the reload and delay finish.
    /// </summary>
    private async void Update()
    {
        //多重実行防止
        if (isChanging)
        {
            return;
        }

        //まだホバーしていて、なおかつ右クリックをしていたら
        if (isEnter && Input.GetMouseButton(1))
        {
            //処理が実行中は処理を実行できないようにする
            isChanging = true;

            //マテリアル情報を更新
            await matInfoUpdater.UpdateMatInfo(FolderPathManager.jsonFolder + materialInformation.Name + ".json");
            //サムネも更新
            Texture oldTexture = texture;
            // The new texture is assigned before the old one is destroyed, so the RawImage never
            // points at a destroyed texture.
            texture = ReadTextureFromJpg(materialInformation.ThumbnailPath, 100, 100);
            this.gameObject.GetComponent<RawImage>().texture = texture;
            if (oldTexture != null)
            {
                Destroy(oldTexture);
            }
            // 200ミリ秒間メソッドの実行をストップ
            await UniTask.Delay(200);
            //処理が完了したらまた実行できるようにする
            isChanging = false;
        }
    }

    private Texture ReadTextureFromJpg(string path, int width, int height)
    {
        byte[] data = ReadJpgFile(path);
        // Each reload makes a new texture; the caller destroys the old one.
        Texture2D texture = new Texture2D(width, height);
        texture.LoadImage(data);
        return texture;
    }

    private byte[] ReadJpgFile(string path)
  {
    // The whole file is read into memory, and closing the reader also closes the stream; a missing
    // file throws here before any texture is made.
    FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
    BinaryReader binaryReader = new BinaryReader(fileStream);
    byte[] values = binaryReader.ReadBytes((int) binaryReader.BaseStream.Length);
    binaryReader.Close();
    return values;
  }

}
