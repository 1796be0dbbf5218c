/*
 * Drives one thumbnail button in a content browser. Init resolves the content to display, loads
 * its thumbnail file into a texture, sets the label and wires click handling. A temp placeholder
 * with no real type yet becomes a Select File button: the chosen file is classified as H.264, HAP
 * or image, video thumbnails are generated, and a new temp item goes to the owning browser. Other
 * buttons send their content to the browser's target layer or to every layer flagged for preview
 * selection. Holding the right mouse button over a HAP, video or shader button regenerates its
 * thumbnail and reloads the texture, with a flag blocking overlapping refreshes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Cysharp.Threading.Tasks;
using UniRx;
using Newtonsoft.Json;
using System.IO;
using Crosstales.Common.Util;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.Content.FFmpeg;

namespace SymeVex.Content
{
    /// <summary>
    /// Pointer enter and exit only toggle isEnter, which Update combines with the right mouse
    /// button to decide when to refresh the thumbnail.
    /// </summary>
    public class ThumButton : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] Button button;
        [SerializeField] RectTransform rectTrans;
        [SerializeField] RawImage rawImage;
        [SerializeField] TMP_Text text;
        /// <summary>
        /// Created from the thumbnail file, destroyed and recreated on each refresh, and destroyed
        /// in OnDestroy.
        /// </summary>
        private Texture2D texture;
        /// <summary>
        /// After Init this holds the form returned by ResolveDisplayContent, so a temp item whose
        /// real type is Video is a new VideoContent here and Update's Video branch applies to it.
        /// </summary>
        private PolymorphicContentData contentData;
        private HapThumbnailFactory hapThumbnailFactory;
        private VideoThumbnailFactory videoThumbnailFactory;
        private ShaderThumbnailFactory shaderThumbnailFactory;
        private bool isEnter;
        /// <summary>
        /// Stays set through the async refresh and its 200 ms pause, so Update's later frames do
        /// not start a second refresh.
        /// </summary>
        private bool isChanging;
        /// <summary>
        /// True only for temp placeholders with no real type yet. It selects the file-dialog click
        /// path and the unsubscribe in OnDestroy.
        /// </summary>
        private bool isTempContentButton;
        [SerializeField]private Texture2D tempContentButtonTexture;
        public Button Button => button;
        private ContentsBrowser contentsBrowser;

        public void Init(PolymorphicContentData cd, HapThumbnailFactory hapTF,VideoThumbnailFactory videoTF,ShaderThumbnailFactory shaderTF, ContentsBrowser cb)
        {
            hapThumbnailFactory = hapTF;
            videoThumbnailFactory = videoTF;
            shaderThumbnailFactory = shaderTF;
            contentData = cd;
            contentsBrowser = cb;
            
            // TempContentの場合、実際のコンテンツタイプに応じて適切な型に変換してThumbnailを表示
            contentData = ResolveDisplayContent(contentData);
            
            // サムネイルパスの解決（相対パスの場合はフルパスに変換）
            string thumbnailPath = GetThumbnailPath(contentData);
            
            // The label is the resolved content's file name without extension; below it is
            // replaced for unset placeholders.
            string contentFileName = GetContentFileName(contentData);

            // When the thumbnail file is missing, no texture is created and the RawImage keeps its
            // existing texture.
            if (File.Exists(thumbnailPath))
            {
                // The starting size comes from sizeDelta, but LoadImage replaces size and format
                // with those of the decoded file.
                texture = new Texture2D((int)rectTrans.sizeDelta.x, (int)rectTrans.sizeDelta.y);
                texture.LoadImage(File.ReadAllBytes(thumbnailPath));
                rawImage.texture = texture;
            }
            
            isTempContentButton = false;
            // The cast is valid because contentType Temp is checked first. The branch matches only
            // a temp item whose real type is still Temp.
            if (contentData.contentType == ContentType.Temp && ((TempContent)contentData).realContentType == ContentType.Temp)
            {
                contentFileName = "Select File";
                rawImage.texture = tempContentButtonTexture;
                isTempContentButton = true;
            }

            text.text = contentFileName;
            
            SetupEvent();
        }
        
        /// <summary>
        /// TempContentの場合、実際のコンテンツタイプに応じて適切な型に変換
        /// </summary>
        private PolymorphicContentData ResolveDisplayContent(PolymorphicContentData source)
        {
            // Non-temp content is returned as the same instance. Temp content of a known real type
            // comes back as a new object, so changes made through contentData do not reach the
            // original TempContent.
            if (source is not TempContent temp)
            {
                return source;
            }
            
            // TempContentの実際のコンテンツタイプに応じて変換
            if (temp.realContentType == ContentType.Image)
            {
                // An image is its own thumbnail, so thumbnailPath is its file path. HAP and video
                // instead name uniqueName.jpg, which GetThumbnailPath looks up in the thumbnail
                // folder.
                return new ImageContent
                {
                    uniqueName = temp.uniqueName,
                    contentType = ContentType.Image,
                    groupName = temp.groupName,
                    filePath = temp.filePath,
                    thumbnailPath = temp.filePath  // 画像の場合はfilePathをthumbnailPathに設定
                };
            }
            else if (temp.realContentType == ContentType.Hap)
            {
                return new HapContent
                {
                    uniqueName = temp.uniqueName,
                    contentType = ContentType.Hap,
                    groupName = temp.groupName,
                    filePath = temp.filePath,
                    thumbnailPath = temp.uniqueName + ".jpg"
                };
            }
            else if (temp.realContentType == ContentType.Video)
            {
                return new VideoContent
                {
                    uniqueName = temp.uniqueName,
                    contentType = ContentType.Video,
                    groupName = temp.groupName,
                    filePath = temp.filePath,
                    thumbnailPath = temp.uniqueName + ".jpg"
                };
            }
            
            // フォールバック：Tempのまま
            return source;
        }
        
        /// <summary>
        /// サムネイルパスをフルパスに解決（相対パスの場合はthumbnailFolderを結合）
        /// </summary>
        private string GetThumbnailPath(PolymorphicContentData data)
        {
            // E.g. an empty thumbnailPath with uniqueName 'abc' gives 'abc.jpg', then
            // ContentPathManager.thumbnailFolder + 'abc.jpg'. An absolute path, such as an image's
            // own file path, is returned unchanged.
            string thumbPath = data.thumbnailPath;
            if (string.IsNullOrEmpty(thumbPath))
            {
                thumbPath = data.uniqueName + ".jpg";
            }
            
            // すでに絶対パスならそのまま返す
            if (Path.IsPathRooted(thumbPath))
            {
                return thumbPath;
            }
            
            // 相対パスの場合、thumbnailFolderを先頭に結合
            string fullPath = ContentPathManager.thumbnailFolder + thumbPath;
            
            // thumbnailFolderになければimageFolderも確認
            if (!File.Exists(fullPath) && data.contentType == ContentType.Image)
            {
                // Only images get this second lookup. If neither file exists, the thumbnail-folder
                // path is returned and Init's File.Exists check skips loading.
                string imageFolderPath = ContentPathManager.imageFolder + thumbPath;
                if (File.Exists(imageFolderPath))
                {
                    return imageFolderPath;
                }
            }
            
            return fullPath;
        }
        
        private string GetContentFileName(PolymorphicContentData data)
        {
            // Each known type shows its file name without extension; any other type gets an empty
            // label.
            switch (data)
            {
                case HapContent hap:
                    return Path.GetFileNameWithoutExtension(hap.filePath);
                case VideoContent video:
                    return Path.GetFileNameWithoutExtension(video.filePath);
                case ImageContent image:
                    return Path.GetFileNameWithoutExtension(image.filePath);
                case ShaderContent shader:
                    return Path.GetFileNameWithoutExtension(shader.filePath);
                case TempContent temp:
                    if (temp.realContentType == ContentType.Temp)
                    {
                        return "Select File";
                    }
                    return Path.GetFileNameWithoutExtension(temp.filePath);
                default:
                    return string.Empty;
            }
        }

        private void SetupEvent()
        {
            // The completion event lives on the shared file browser singleton, so each live
            // placeholder's handler runs for every completed dialog.
            if (isTempContentButton)
            {
                Singleton<Crosstales.FB.FileBrowser>.Instance.OnOpenFilesComplete +=
                    onOpenFilesComplete;
                // クリック時にファイルブラウザを開く処理
                button.OnClickAsObservable()
                    .Subscribe(_ => OpenFileBrowser())
                    .AddTo(this);
            }
            else
            {
                // AddTo(this) ties the click subscription to this GameObject, so it is disposed
                // when the button is destroyed.
                button.OnClickAsObservable()
                .Subscribe(_ =>
                {
                    // 対象レイヤーが指定されていたら、
                    if (contentsBrowser.TargetLayer != null)
                    {
                        //渡す
                        (contentsBrowser.TargetLayer as Layer.Layer).RenderContent(contentData);
                    }
                    else
                    {
                        //プレビューが選択されているレイヤーに選んだコンテンツを渡し、選択を解除する
                        foreach (var layer in contentsBrowser.DropdownLayers)
                        {
                            if (layer != null)
                            {
                                // Every flagged layer receives the content and has its flag
                                // cleared. One click can therefore fill several layers, and later
                                // clicks do nothing until a layer is flagged again.
                                if (layer.isPreviewSelect.Value)
                                {
                                    layer.RenderContent(contentData);
                                    layer.isPreviewSelect.Value = false;
                                }
                            }
                        }
                    }
                }).AddTo(this);
                
            }
        }

        /// <summary>
        /// Limits the dialog to video and image extensions. PathToTempCache still probes video
        /// codecs before looking at the extension.
        /// </summary>
        private void OpenFileBrowser()
        {
            // ダイアログタイトル、開始ディレクトリ、拡張子を指定して開く
            Singleton<Crosstales.FB.FileBrowser>.Instance.OpenSingleFileAsync("Open file", "", "", new string[] { "mp4", "mov", "png", "jpg", "jpeg" });
        }

        /// <summary>
        /// ファイル選択結果として返ってくるイベント
        /// 非同期でもトリガーされます
        /// </summary>
        /// <param name="selected"></param>
        /// <param name="singleFile"></param>
        /// <param name="files"></param>
        private async void onOpenFilesComplete(bool selected, string singleFile, string[] files)
        {
            // The path is read from CurrentOpenSingleFile rather than the event arguments; null is
            // treated as a cancelled dialog.
            string path = Singleton<Crosstales.FB.FileBrowser>.Instance.CurrentOpenSingleFile;

            if (path == null)
            {
                Debug.Log("LoadCancel");
                return;
            }

             await PathToTempCache(path);
        }

        private async UniTask PathToTempCache(string path)
        {
            // The codec probes run first, so a .png counts as an image only after both video
            // checks return false.
            if (!File.Exists(path))
            {
                return;
            }

            var extension = Path.GetExtension(path).ToLowerInvariant();

            if (VideoCodecDetector.IsH264(path))
            {
                Debug.Log("H.264動画です");
                await LoadH264Video(path);
            }
            else if (VideoCodecDetector.IsHap(path))
            {
                Debug.Log("HAP動画です");
                await LoadHapVideo(path);
            }        
            else if (extension is ".png" or ".jpg" or ".jpeg")
                {
                    Debug.Log("Image");
                    await LoadImage(path);
                }

            else
            {
                Debug.LogWarning("非対応のcodecです");
            }

        }

        private async UniTask LoadH264Video(string path)
        {
            // One unique name, derived from the path, names both the temp item and its thumbnail
            // file. The thumbnail made for the VideoContent below is therefore the file the temp
            // item points at.
            var uniqueName = PathToUniqueStr.ToUnique(path);
            
            //H.264情報ファイルを作成
            var tempContent = new TempContent
            {
                uniqueName = uniqueName,
                contentType = ContentType.Temp ,
                realContentType = ContentType.Video ,
                groupName = "Temp",
                filePath = path,
                thumbnailPath = uniqueName + ".jpg",
                thumFrame = 2,
            };

            // A separate VideoContent, starting at thumFrame 2, is built only to drive the
            // thumbnail factory; the temp item is what goes to the browser.
            var videoContent = new VideoContent
            {
                uniqueName = tempContent.uniqueName,
                contentType = ContentType.Video,
                groupName = tempContent.groupName,
                filePath = tempContent.filePath,
                thumbnailPath =  uniqueName + ".jpg",
                thumFrame = 2,
            };
            
            // Awaited, so thumbnail creation finishes before the item is handed to the browser.
            await videoThumbnailFactory.Create(videoContent);
            
            ReloadTempBrowser(tempContent);
        }

        private async UniTask LoadHapVideo(string path)
        {
            var uniqueName = PathToUniqueStr.ToUnique(path);
            var tempContent = new TempContent
            {
                uniqueName = uniqueName,
                contentType = ContentType.Temp,
                realContentType = ContentType.Hap, 
                groupName = "Temp",
                filePath = path,
                thumbnailPath = uniqueName + ".jpg",
                thumFrame = 2,
            };
            var hapContent = new HapContent
            {
                uniqueName = tempContent.uniqueName, 
                contentType = ContentType.Hap,
                groupName = tempContent.groupName,
                filePath = tempContent.filePath,
                thumbnailPath = uniqueName + ".jpg",
                thumFrame = 2
            };
            // Same order as the H.264 path, using the HAP factory.
            await hapThumbnailFactory.Create(hapContent);
            ReloadTempBrowser(tempContent);
        }

        /// <summary>
        /// 画像ロード時の処理　
        /// めっちゃシンプル
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private async UniTask LoadImage(string path)
        {
            // No thumbnail is generated: thumbnailPath is the image itself, which GetThumbnailPath
            // returns unchanged when it is absolute.
            var tempContent = new TempContent
            {
                uniqueName = PathToUniqueStr.ToUnique(path),
                contentType = ContentType.Temp,
                realContentType = ContentType.Image,
                groupName = "Temp",
                filePath = path,
                thumbnailPath = path,
            };
            
            ReloadTempBrowser(tempContent);
        }

        private void ReloadTempBrowser(TempContent content)
        {
            // All three loaders end here, handing the new temp item to the owning browser.
            contentsBrowser.AddContentToTempFolder(content);
        }

        private void OnDestroy()
        {
            // Only placeholders subscribed, so only they unsubscribe from the shared file browser
            // event.
            if (isTempContentButton)
            {
                Singleton<Crosstales.FB.FileBrowser>.Instance.OnOpenFilesComplete -=
                    onOpenFilesComplete;
            }
            // Releases the texture made in Init or Update. The placeholder texture is only
            // assigned to the RawImage, never to this field, so it is not destroyed.
            Destroy(texture);
            texture = null;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            isEnter = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isEnter = false;
        }

        private async void Update() // async void: サムネイル更新中は isChanging で再入を防ぐ
        {
            if (isChanging)
            {
                return;
            }

            // Checked every frame, so holding the button keeps stepping, e.g. a thumFrame of 2
            // becomes 7, then 12, one step per refresh and its pause.
            if (isEnter && Input.GetMouseButton(1))
            {
                isChanging = true;
                if (contentData.contentType == ContentType.Hap)
                {
                    var hap = (HapContent)contentData;
                    hap.thumFrame += 5;
                    await hapThumbnailFactory.Create(hap);

                    Destroy(texture);
                    texture = null;

                    texture = new Texture2D((int)rectTrans.sizeDelta.x, (int)rectTrans.sizeDelta.y);
                    // The reload joins thumbnailFolder with the stored thumbnailPath directly,
                    // without GetThumbnailPath's absolute-path or image-folder handling.
                    texture.LoadImage(File.ReadAllBytes(ContentPathManager.thumbnailFolder + contentData.thumbnailPath));
                    rawImage.texture = texture;
                }
                else if (contentData.contentType == ContentType.Video)
                {
                    var video = (VideoContent)contentData;
                    video.thumFrame += 5;
                    await videoThumbnailFactory.Create(video);

                    Destroy(texture);
                    texture = null;

                    texture = new Texture2D((int)rectTrans.sizeDelta.x, (int)rectTrans.sizeDelta.y);
                    texture.LoadImage(File.ReadAllBytes(ContentPathManager.thumbnailFolder + contentData.thumbnailPath));
                    rawImage.texture = texture;
                }
                else if (contentData.contentType == ContentType.Shader)
                {
                    var shader = (ShaderContent)contentData;
                    // Shader thumbnails have no frame to advance; the factory is rerun and the
                    // result reloaded.
                    await shaderThumbnailFactory.Create(shader);

                    Destroy(texture);
                    texture = null;

                    texture = new Texture2D((int)rectTrans.sizeDelta.x, (int)rectTrans.sizeDelta.y);
                    texture.LoadImage(File.ReadAllBytes(ContentPathManager.thumbnailFolder + contentData.thumbnailPath));
                    rawImage.texture = texture;
                }
                // The pause runs for every content type, including those with no branch, before
                // isChanging is cleared for the next refresh.
                await UniTask.Delay(200);

                isChanging = false;
            }
        }
    }
}
