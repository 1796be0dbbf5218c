/*
 * Builds cached material records for videos and PNGs found one folder level below three root
 * folders. Every run rebuilds the path lists and asks the two link checkers whether a json record
 * and a jpg thumbnail already exist for each file. It renders a missing thumbnail from a chosen
 * frame into a 192x108 render texture and saves it as a JPG, and it writes a MaterialInformation
 * json when none exists. The button methods start a run under a fresh CancellationTokenSource and
 * cancel it; the Unity thumbnail renderer also reads that source. Files are handled one at a time,
 * in the order mp4/mov/webm, PNG, then Hap, waiting at least one frame for each, while a slider
 * shows progress.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine.Video;
using System.IO;
using UnityEngine;
using Klak.Hap;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.UI;

public class MatInfoFactory : MonoBehaviour
{
    /// <summary>
    /// Tells whether a json record already exists for a path, and returns that record so its
    /// A_Frame can be reused.
    /// </summary>
    [SerializeField] private JsonLinkChecker jsonLinkChecker;
    /// <summary>
    /// Tells whether a jpg thumbnail already exists for a path.
    /// </summary>
    [SerializeField] private JpgLinkChecker jpgLinkCheckerl;
    /// <summary>
    /// Refilled from scratch at the start of each run; because it is serialized, the last scan
    /// shows in the Inspector.
    /// </summary>
    [SerializeField] private List<string> unityVideoPaths = new List<string>();
    [SerializeField] private List<string> hapVideoPaths = new List<string>();
    [SerializeField] private List<string> pngPaths = new List<string>();
    [Header("ProgressBar")]
    [SerializeField] private GameObject MatInfoFactoryUIsObj;
    /// <summary>
    /// Set to processed/total, so its value stays between 0 and 1.
    /// </summary>
    [SerializeField] private Slider progressBar;
    private bool _haveJson = false;
    private bool _haveJpg = false;
    
    /// <summary>
    /// Non-null only while a run is under way; CallCreateMatInfos creates it and clears it in its
    /// finally block.
    /// </summary>
    private CancellationTokenSource tokenSource;
    
    /// <summary>
    /// Lists only the direct subfolders, so files lying in the root itself are never collected.
    /// </summary>
    private List<string> GetAllFolders(string folderPath)
    {
        var folderPathList= new List<string>();
        folderPathList.Clear();
        foreach (var targetFolderPath in Directory.GetDirectories(folderPath))
        {
            folderPathList.Add(targetFolderPath);
        }

        return folderPathList;
    }
    
    
    /// <summary>
    /// Returns the files in this folder that match the wildcard pattern, without looking into its
    /// subfolders.
    /// </summary>
    private List<string> GetAllFiles(string folderPath, string targetEx)
    {
        var videoFilePathList= new List<string>();
        videoFilePathList.Clear();
        foreach (var targetFolderPath in Directory.GetFiles(folderPath, targetEx))
        {
            videoFilePathList.Add(targetFolderPath);
        }

        return videoFilePathList;
    }

    /// <summary>
    /// Each extension is searched on its own, so for each folder the list holds its mp4 files, then
    /// its mov files, then its webm files.
    /// </summary>
    private void SetUpUnityVideoPaths()
    {
        unityVideoPaths.Clear();
        foreach (var path in GetAllFolders(FolderPathManager.unityMoviesFolder))
        {
            unityVideoPaths.AddRange(GetAllFiles(path, "*.mp4"));
            unityVideoPaths.AddRange(GetAllFiles(path, "*.mov"));
            unityVideoPaths.AddRange(GetAllFiles(path, "*.webm"));
        }
    }

    private void SetUpHapVideoPaths()
    {
        hapVideoPaths.Clear();

        foreach (var path in GetAllFolders(FolderPathManager.hapFolder))
        {
            hapVideoPaths.AddRange(GetAllFiles(path, "*.mov"));
        }
    }
    
    private void SetUpPngPaths()
    {
        pngPaths.Clear();

        foreach (var path in GetAllFolders(FolderPathManager.pngFolder))
        {
            pngPaths.AddRange(GetAllFiles(path, "*.png"));
        }
    }

    /// <summary>
    /// Renders one frame of a Unity-playable video and saves it as a JPG in the thumbnail folder,
    /// named by ToUnique(url). A temporary VideoPlayer is added to this GameObject and destroyed at
    /// the end. If preparation reports an error, or the current run is cancelled, the method
    /// releases the texture, removes the player and returns without writing a file. When it is
    /// called outside a run, tokenSource is null, so only an error ends the wait.
    /// </summary>
    public async UniTask CreateUnityVideoThumbnail(string url, int frame)
    {
        var renderTexture = new RenderTexture(192, 108, 0, RenderTextureFormat.ARGB32);
        var nativeTextureForThumbnailPlayerHandle = renderTexture.colorBuffer;
        var unityThumbnailPlayer = gameObject.AddComponent<VideoPlayer>();
        unityThumbnailPlayer.renderMode = VideoRenderMode.RenderTexture;
        unityThumbnailPlayer.targetTexture = renderTexture;
        unityThumbnailPlayer.playOnAwake = false;
        unityThumbnailPlayer.isLooping = true;
        unityThumbnailPlayer.audioOutputMode = VideoAudioOutputMode.None;
        unityThumbnailPlayer.source = VideoSource.Url;
        unityThumbnailPlayer.url = url;
        bool prepareFailed = false;
        unityThumbnailPlayer.errorReceived += (source, message) => prepareFailed = true;
        unityThumbnailPlayer.Prepare();
        while (!unityThumbnailPlayer.isPrepared)
        {
            if (prepareFailed || (tokenSource != null && tokenSource.IsCancellationRequested))
            {
                renderTexture.Release();
                Destroy(unityThumbnailPlayer);
                return;
            }
            await UniTask.Yield(); //preparedの条件！！つまりこれをやらんとダメ！
        }
        unityThumbnailPlayer.Play();
        // The requested frame wraps around the clip length: with 300 frames, frame 302 becomes 2.
        frame %= (int)unityThumbnailPlayer.frameCount;
        unityThumbnailPlayer.frame = frame;
        unityThumbnailPlayer.Pause();
        
        // The seek and pause take effect over later frames; waiting 60 Update frames gives the
        // chosen frame time to reach the render texture before it is read.
        await UniTask.DelayFrame(60, PlayerLoopTiming.Update);

        var texture2D = new Texture2D(192, 108, TextureFormat.ARGB32, false);
        
        // ReadPixels copies from the active render texture, so that texture is made active here
        // and reset to null after encoding.
        RenderTexture.active = renderTexture;
        texture2D.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
        texture2D.Apply();

        byte[] pict = texture2D.EncodeToJPG();
        // The record's ThumbnailPath is built from the same ToUnique name, which is how a record
        // finds its JPG.
        string filePath = PathToUniqueStr.ToUnique(url);
        File.WriteAllBytes(FolderPathManager.thumbnailFolder + filePath + ".jpg", pict);
        
        RenderTexture.active = null;
        renderTexture.Release();
        Destroy(texture2D);
        Destroy(unityThumbnailPlayer);
    }

    /// <summary>
    /// Does the same capture with a HapPlayer, which opens the file directly, so there is no
    /// prepare wait and no error or cancellation check.
    /// </summary>
    public async UniTask CreateKlakHapThumbnail(string url, int frame)
    {
        var renderTexture = new RenderTexture(192, 108, 0, RenderTextureFormat.ARGB32);
        var hapThumbnailPlayer = gameObject.AddComponent<HapPlayer>();

        hapThumbnailPlayer.targetTexture = renderTexture;

        hapThumbnailPlayer.Open(url, HapPlayer.PathMode.LocalFileSystem);
        
        frame %= hapThumbnailPlayer.frameCount;
        // The seek is given in seconds: with 300 frames over 10 seconds, fps is 30 and frame 2
        // maps to about 0.067 s.
        var fps = hapThumbnailPlayer.frameCount/(float)hapThumbnailPlayer.streamDuration;
        float targetSec = 1f/fps*frame;

        hapThumbnailPlayer.time = targetSec;
        hapThumbnailPlayer.speed = 0;
        
        await UniTask.DelayFrame(5, PlayerLoopTiming.Update); //ここでTextureにレンダリングしてやんないとダメ！
        
        var texture2D = new Texture2D(192, 108, TextureFormat.ARGB32, false);

        RenderTexture.active = renderTexture; //これがないとだめー！
        texture2D.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
        texture2D.Apply();

        byte[] pict = texture2D.EncodeToJPG();
        string filePath = PathToUniqueStr.ToUnique(url);
        File.WriteAllBytes(FolderPathManager.thumbnailFolder + filePath + ".jpg", pict);
        
        RenderTexture.active = null;
        renderTexture.Release();
        Destroy(texture2D);
        Destroy(hapThumbnailPlayer);
    }

    /// <summary>
    /// Builds the record for a Unity-playable video, storing its paths relative to
    /// Application.dataPath and A_Frame as 2. It renders the thumbnail only when haveThumbnail is
    /// false, then writes the json.
    /// </summary>
    private async UniTask CreateUnityVideoMatInfoJson(string videoPath, FileType targetFileType,
        CancellationToken token, bool haveThumbnail)
    {
        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
        
        var thisVideoInfo = new MaterialInformation();
        thisVideoInfo.Name = PathToUniqueStr.ToUnique(videoPath);
        thisVideoInfo.FileType = targetFileType;
        // Removing the dataPath prefix leaves a relative path; MatInfoUpdater adds
        // Application.dataPath back before rendering.
        thisVideoInfo.FilePath = videoPath.Replace(Application.dataPath, "");
        thisVideoInfo.ThumbnailPath =
            (FolderPathManager.thumbnailFolder + PathToUniqueStr.ToUnique(videoPath) + ".jpg").Replace(Application.dataPath, "");
        thisVideoInfo.isFindFile = true;
        thisVideoInfo.isFindThumbnail = true;
        // The default thumbnail frame; MatInfoUpdater moves it forward by 5 on each call.
        thisVideoInfo.A_Frame = 2;

        if (!haveThumbnail)
            await CreateUnityVideoThumbnail(videoPath, thisVideoInfo.A_Frame);

        string jsonfile = JsonUtility.ToJson(thisVideoInfo);
        saveJsonFile(jsonfile, thisVideoInfo.Name);
    }

    //tokenはもらっても監視しない。
    private async UniTask CreatePngMatInfoJson(string pngPath, FileType targetFileType, CancellationToken token)
    {
        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

        var thisPngInfo = new MaterialInformation();
        thisPngInfo.Name = PathToUniqueStr.ToUnique(pngPath);
        thisPngInfo.FileType = targetFileType;
        thisPngInfo.FilePath = pngPath.Replace(Application.dataPath, "");
        // A PNG serves as its own thumbnail, so nothing is rendered and ThumbnailPath equals
        // FilePath.
        thisPngInfo.ThumbnailPath = pngPath.Replace(Application.dataPath, "");
        thisPngInfo.isFindFile = true;
        thisPngInfo.isFindThumbnail = true;

        string jsonfile = JsonUtility.ToJson(thisPngInfo);
        saveJsonFile(jsonfile, thisPngInfo.Name);
    }

    /// <summary>
    /// Works like the Unity-video record, but a missing thumbnail is rendered with the HapPlayer.
    /// </summary>
    private async UniTask CreateHapMatInfoJson(string hapPath, FileType targetFileType, CancellationToken token, bool haveThumbnail)
    {
        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

        var thisHapInfo = new MaterialInformation();
        thisHapInfo.Name = PathToUniqueStr.ToUnique(hapPath);
        thisHapInfo.FileType = targetFileType;
        thisHapInfo.FilePath = hapPath.Replace(Application.dataPath, "");
        thisHapInfo.ThumbnailPath =
            (FolderPathManager.thumbnailFolder + PathToUniqueStr.ToUnique(hapPath) + ".jpg").Replace(
                Application.dataPath, "");
        thisHapInfo.isFindFile = true;
        thisHapInfo.isFindThumbnail = true;
        thisHapInfo.A_Frame = 2;

        if (!haveThumbnail)
            await CreateKlakHapThumbnail(hapPath, thisHapInfo.A_Frame);

        string jsonfile = JsonUtility.ToJson(thisHapInfo);
        saveJsonFile(jsonfile, thisHapInfo.Name);
    }

    /// <summary>
    /// With append set to false, the writer truncates any existing json of the same name, so a new
    /// record replaces the old one.
    /// </summary>
    private void saveJsonFile(string jsonfile, string dataname)
    {
        TextWriter writer =
            new StreamWriter(FolderPathManager.jsonFolder + dataname + ".json",
                false); //不一致だとurlがどっか行ってしまう!!!!でも、これやったら上書きできた。
        writer.Write(jsonfile);
        writer.Flush();
        writer.Close();
    }

    (bool, bool,MaterialInformation) CheckCacheLink(string videoPath)
    {
        //rootのFolderに入ってるvideoと同じnameさんのmatInfoJsonがなかったらnullだけど
        var haveJsonTuple = jsonLinkChecker.HaveJson(videoPath);
        // Item1 tells whether a json exists; Item2 is the parsed record, whose A_Frame is used
        // when only the thumbnail has to be remade.
        _haveJson = haveJsonTuple.Item1;
        var matInfo = haveJsonTuple.Item2;
        

        _haveJpg = jpgLinkCheckerl.HaveThumbnail(videoPath);
        
        return (_haveJson, _haveJpg,matInfo);
    }

    /// <summary>
    /// Runs one full pass. Cancellation is checked once per file, after that file's one-frame wait,
    /// and ends the pass with a plain return rather than an exception, so the caller takes its
    /// normal path and hides the progress UI.
    /// </summary>
    private async UniTask CreateMatInfos(CancellationToken token)
    {
        SetUpUnityVideoPaths();
        SetUpHapVideoPaths();
        SetUpPngPaths();
        // Progress counts all three lists: with 10 videos, 5 PNGs and 5 Hap files, total is 20 and
        // each counted file adds 0.05 to the slider. With no files the loops never run, so nothing
        // is divided.
        var total = unityVideoPaths.Count;
        total += pngPaths.Count;
        total += hapVideoPaths.Count;
        float progress = 0;
        foreach (var unityVideoPath in unityVideoPaths)
        {
            await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

            if (token.IsCancellationRequested)
            {
                return;
            }
            // The extension is lowercased, so .MP4 and .mp4 take the same branch.
            var extention = Path.GetExtension(unityVideoPath).ToLowerInvariant();

            if (extention == ".mp4")
            {
                // If both the json and the jpg exist, nothing is done, and continue skips the
                // progress step. If the json exists without a jpg, only the thumbnail is rendered,
                // at the record's stored A_Frame. If there is no json, a new record is made, and
                // its thumbnail is rendered only when none exists.
                var checkCache = CheckCacheLink(unityVideoPath);
                var haveJson = checkCache.Item1;
                var haveJpg = checkCache.Item2;
                if (haveJson)
                {
                    if (haveJpg)
                    {
                        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
                        
                        continue;
                    }
                    //jsonファイルはあるが、jpgファイルがない
                    await CreateUnityVideoThumbnail(unityVideoPath, checkCache.Item3.A_Frame);
                }
                else//ない
                {
                    try
                    {
                        // Any OperationCanceledException is caught here, and the loop moves on to
                        // the next file.
                        await CreateUnityVideoMatInfoJson(unityVideoPath, FileType.Mp4, token, haveJpg);
                    }
                    catch (OperationCanceledException e)
                    {
                        
                    }
                }
            }
            else if (extention == ".mov")
            {
                var checkCache = CheckCacheLink(unityVideoPath);
                var haveJson = checkCache.Item1;
                var haveJpg = checkCache.Item2;
                if (haveJson)
                {
                    if (haveJpg)
                    {
                        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

                        continue;
                    }
                    //jsonファイルはあるが、jpgファイルがない
                    await CreateUnityVideoThumbnail(unityVideoPath, checkCache.Item3.A_Frame);
                }
                else//ない
                {
                    try
                    {
                        await CreateUnityVideoMatInfoJson(unityVideoPath, FileType.Mov, token, haveJpg);

                    }
                    catch (OperationCanceledException e)
                    {
                        
                    }
                }
            }
            else if (extention == ".webm")
            {
                var checkCache = CheckCacheLink(unityVideoPath);
                var haveJson = checkCache.Item1;
                var haveJpg = checkCache.Item2;
                if (haveJson)
                {
                    if (haveJpg)
                    {
                        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

                        continue;
                    }
                    //jsonファイルはあるが、jpgファイルがない
                    await CreateUnityVideoThumbnail(unityVideoPath, checkCache.Item3.A_Frame);
                }
                else//ない
                {
                    try
                    {
                        await CreateUnityVideoMatInfoJson(unityVideoPath, FileType.Webm, token, haveJpg);

                    }
                    catch (OperationCanceledException e)
                    {
                        
                    }
                }
            }

            {//progressBar
                progress += 1;
                progressBar.value = progress/total;
            }

        }
        
        //png
        foreach (var unityVideoPath in pngPaths)
        {
            // Unlike the video loop, this one checks the cache before the token. Only PNGs without
            // a json record get one created and advance the progress bar; PNGs that already have a
            // json are passed over without work.
            await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

            var haveJson = CheckCacheLink(unityVideoPath).Item1;
            var haveJpg = CheckCacheLink(unityVideoPath).Item2;
            if(token.IsCancellationRequested)
            {
                return;
            }
            
            if (haveJson)
            {
                if (!haveJpg)
                {
                    continue;
                }
            }
            else//ない
            {
                try
                {
                    // A PNG record needs no rendering, so haveJpg is not passed on.
                    await CreatePngMatInfoJson(unityVideoPath, FileType.Png, token);
                }
                catch (OperationCanceledException e)
                {
                    
                }
                {//progressBar
                    progress += 1;
                    progressBar.value = progress/total;
                }
            }
        }
        
        
        // Hap files follow the video pattern: skip when both files exist, render only the
        // thumbnail when the json exists, and otherwise write a new record. The cache is checked
        // before the token.
        foreach (var hapVideoPath in hapVideoPaths)
        {
            await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

            var checkCache = CheckCacheLink(hapVideoPath);
            var haveJson = checkCache.Item1;
            var haveJpg = checkCache.Item2;
            
            if(token.IsCancellationRequested)
            {
                return;
            }
            
            if (haveJson)
            {
                if (haveJpg)
                {
                    await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

                    continue;
                }
                //jsonファイルはあるが、jpgファイルがない
                await CreateKlakHapThumbnail(hapVideoPath, checkCache.Item3.A_Frame);
            }
            else//ない
            {
                try
                {
                    await CreateHapMatInfoJson(hapVideoPath, FileType.Hap, token, haveJpg);

                }
                catch (OperationCanceledException e)
                {
                    
                }
            }
            {//progressBar
                // Reached for every Hap file except those that already have both a json and a jpg.
                progress += 1;
                progressBar.value = progress/total;
            }
        }
        
    }

    private async UniTaskVoid CallCreateMatInfos()
    {
        // Each run gets a fresh source; a start request while a run is under way is ignored.
        if (tokenSource != null)
        {
            return;
        }
        tokenSource = new CancellationTokenSource();

        try
        {
            // The progress UI stays visible for the whole pass. It is hidden when the pass
            // finishes, including a cancelled pass that returned early, and when a cancellation
            // exception is caught.
            MatInfoFactoryUIsObj.gameObject.SetActive(true);
            await CreateMatInfos(tokenSource.Token);
            MatInfoFactoryUIsObj.gameObject.SetActive(false);
        }
        catch (OperationCanceledException e)
        {
            MatInfoFactoryUIsObj.gameObject.SetActive(false);
        }
        finally
        {
            // Disposing and clearing the source here lets the next button press start a new run.
            tokenSource.Dispose();
            tokenSource = null;
        }
    }
    
    /// <summary>
    /// Only signals the token, so nothing stops until a loop reaches its next check or the Unity
    /// renderer's prepare loop sees it; does nothing when no run is under way.
    /// </summary>
    private void CancelCreateMatInfos()
    {
        tokenSource?.Cancel();
    }

    public void CancelCreateMatInfosFromButton()
    {
        CancelCreateMatInfos();
    }

    public void CallCreateMatInfoFromButton()
    {
        // Forget lets the run continue without the button handler awaiting it.
        CallCreateMatInfos().Forget();
    }
}
