/*
 * Downloads a JSON update feed, compares its build number with the running build, and offers a
 * dialog that leads to a download, a store page, the public site or a shared folder. The startup
 * path also requires the feed's notify flag and a PlayerPrefs record of the last announced build,
 * and it writes that record only after a dialog was actually presented. The button path reports
 * every outcome as a message and records nothing. FetchLatest and ParseLatest return null on any
 * failure, which both paths treat as "no information". ResolveTarget chooses the destination and
 * ShowUpdateDialog shows it.
 */
using System;
using Cysharp.Threading.Tasks;
using SymeVex.License;
using SymeVex.Localization;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.Networking;

namespace SymeVex.Serialize
{
    public class BuildVersionChecker : MonoBehaviour
    {
        private const string LATEST_URL = "https://updates.example/app/latest.json";
        /// <summary>
        /// This holds the highest build number already announced at startup, so the same release is
        /// not announced twice.
        /// </summary>
        private const string LAST_NOTIFIED_KEY = "SymeVex_Update_LastNotifiedBuildNum";

        private static readonly Vector2 DIALOG_SIZE = new Vector2(800f, 400f);

        /// <summary>
        /// The value is in seconds and is assigned to the request's timeout.
        /// </summary>
        private const int REQUEST_TIMEOUT_SECONDS = 5;

        /// <summary>
        /// Holds the running build's number and version text, which are compared with the feed.
        /// </summary>
        [SerializeField]
        public BuildVersionData currentVersionData;

        private void Start()
        {
            CheckOnStartup();
        }

        private async void CheckOnStartup()
        {
            LatestVersionInfo latest = await FetchLatest();
            if (latest == null) return;

            if (!latest.notify) return;
            if (latest.buildNum <= currentVersionData.buildNum) return;
            // For example, with 120 stored, a feed build of 120 is skipped and a feed build of 121
            // is shown.
            if (PlayerPrefs.GetInt(LAST_NOTIFIED_KEY, 0) >= latest.buildNum) return;

            UpdateTarget target = ResolveTarget(latest);
            if (target == null)
            {
                Debug.LogWarning($"[UpdateCheck] 行き先が決まらないので告知しません: key={BuildArtifactKey()} buildNum={latest.buildNum}");
                return;
            }

            // A dismissed dialog returns false, so nothing is recorded and the prompt appears
            // again on the next launch.
            bool presented = await ShowUpdateDialog(latest, target);
            if (!presented) return;

            PlayerPrefs.SetInt(LAST_NOTIFIED_KEY, latest.buildNum);
            PlayerPrefs.Save();
        }

        public async void CheckVersionFromButton()
        {
            LatestVersionInfo latest = await FetchLatest();
            if (latest == null)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("Could not check for updates."));
                return;
            }

            // Unlike startup, this path ignores the notify flag and the stored record.
            if (latest.buildNum <= currentVersionData.buildNum)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("You are on the latest version.\n{0}", currentVersionData.version));
                return;
            }

            UpdateTarget target = ResolveTarget(latest);
            if (target == null)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("A new version is available, but no download is offered for this setup."));
                return;
            }

            await ShowUpdateDialog(latest, target);
        }

        private enum UpdateTargetKind
        {
            Download,
            Store,
            Site,
            Unsupported,
            SharedFolder,
        }

        private sealed class UpdateTarget
        {
            public UpdateTargetKind kind;
            public string url;
            public string requiredOs;
        }

        /// 告知から遷移する先を返す。行き先が無ければ null。
        private static UpdateTarget ResolveTarget(LatestVersionInfo latest)
        {
            // The order decides the result: an artifact matching this build's key comes first,
            // then the store link for the Standard edition, the shared folder for Enterprise, and
            // the site link for everything else. A missing link gives null.
            LatestArtifact artifact = FindArtifactForThisBuild(latest);
            if (artifact != null)
            {
                if (!IsOsSupported(artifact.minOs))
                    return new UpdateTarget { kind = UpdateTargetKind.Unsupported, requiredOs = artifact.minOs };
                return new UpdateTarget { kind = UpdateTargetKind.Download, url = artifact.url };
            }

            if (LicenseManager.IsStandardEdition)
            {
                string url = latest.links != null ? latest.links.offline : null;
                if (string.IsNullOrEmpty(url)) return null;
                return new UpdateTarget { kind = UpdateTargetKind.Store, url = url };
            }

            if (LicenseManager.IsEnterpriseEdition)
            {
                // Enterprise は公開サイトへは飛ばさず、共有フォルダを案内するだけ。
                return new UpdateTarget { kind = UpdateTargetKind.SharedFolder };
            }

            string site = latest.links != null ? latest.links.site : null;
            if (string.IsNullOrEmpty(site)) return null;
            return new UpdateTarget { kind = UpdateTargetKind.Site, url = site };
        }

        /// 告知ダイアログを出し、出したかどうかを返す。
        private async UniTask<bool> ShowUpdateDialog(LatestVersionInfo latest, UpdateTarget target)
        {
            if (target.kind == UpdateTargetKind.Unsupported)
            {
                await DialogManager.Instance.ShowMessageAsync(Loc.T("This update requires a newer OS ({0} or later).", target.requiredOs));
                // An OS warning counts as presented, so startup records the build and does not
                // warn again.
                return true;
            }

            string title = latest.title != null ? latest.title.Resolve() : null;
            // For example, with no localized title and version "1.4.0", the title becomes
            // "v1.4.0".
            if (string.IsNullOrEmpty(title)) title = "v" + latest.version;
            string notesUrl = latest.notesUrl != null ? latest.notesUrl.Resolve() : null;

            if (target.kind == UpdateTargetKind.SharedFolder)
            {
                string message = Loc.T("A new version is available.\n\n{0}\n\nPlease get it from the shared folder provided with your license.", title);
                if (string.IsNullOrEmpty(notesUrl))
                {
                    await DialogManager.Instance.ShowMessageAsync(message);
                    return true;
                }
                int choice = await DialogManager.Instance.ShowChoicesAsync(
                    message,
                    DIALOG_SIZE,
                    Loc.T("View details"),
                    Loc.T("Close"));
                // A negative choice means the dialog was dismissed. Index 0 is "View details".
                if (choice < 0) return false;
                if (choice == 0) Application.OpenURL(notesUrl);
                return true;
            }

            string primary;
            switch (target.kind)
            {
                case UpdateTargetKind.Store: primary = Loc.T("Open store page"); break;
                case UpdateTargetKind.Site: primary = Loc.T("Open official site"); break;
                default: primary = Loc.T("Download"); break;
            }

            // The indices shift with the choices: with notes, 0 is primary, 1 is details and 2 is
            // close; without notes, 1 is close.
            string[] choices = string.IsNullOrEmpty(notesUrl)
                ? new[] { primary, Loc.T("Close") }
                : new[] { primary, Loc.T("View details"), Loc.T("Close") };
            int picked = await DialogManager.Instance.ShowChoicesAsync(
                Loc.T("A new version is available.\n\n{0}", title),
                DIALOG_SIZE,
                choices);
            if (picked < 0) return false;

            if (picked == 0)
            {
                Application.OpenURL(target.url);
                return true;
            }
            // The notes check stops index 1 from opening anything when it is the Close button.
            if (picked == 1 && !string.IsNullOrEmpty(notesUrl))
            {
                Application.OpenURL(notesUrl);
            }
            return true;
        }

        private static string BuildArtifactKey()
        {
            // For an edition named Standard, the key is "win-standard-installer".
            string edition = LicenseManager.Edition.ToString().ToLowerInvariant();
            return "win-" + edition + "-installer";
        }

        private static LatestArtifact FindArtifactForThisBuild(LatestVersionInfo latest)
        {
            if (latest.artifacts == null) return null;
            string key = BuildArtifactKey();
            foreach (LatestArtifact artifact in latest.artifacts)
            {
                // Null entries, other keys and entries with empty URLs are skipped. The first
                // entry that remains is used.
                if (artifact == null) continue;
                if (artifact.key != key) continue;
                if (string.IsNullOrEmpty(artifact.url)) continue;
                return artifact;
            }
            return null;
        }

        private static bool IsOsSupported(string minOs)
        {
            // A missing or unparsable requirement, or an unreadable OS string, is treated as
            // supported.
            if (string.IsNullOrEmpty(minOs)) return true;
            if (!TryParseVersion(minOs, out int needMajor, out int needMinor)) return true;
            if (!TryParseVersion(SystemInfo.operatingSystem, out int haveMajor, out int haveMinor)) return true;
            // For example, a requirement of 10.5 is met by 11.0 because the majors differ, but
            // 10.4 fails because 4 < 5.
            if (haveMajor != needMajor) return haveMajor > needMajor;
            return haveMinor >= needMinor;
        }

        private static bool TryParseVersion(string text, out int major, out int minor)
        {
            major = 0;
            minor = 0;
            if (string.IsNullOrEmpty(text)) return false;

            // For "OS 12.3 build", the scan skips "OS ", reads 12 as the major, sees '.' and then
            // reads 3 as the minor.
            int i = 0;
            while (i < text.Length && !char.IsDigit(text[i])) i++;
            if (i >= text.Length) return false;
            int start = i;
            while (i < text.Length && char.IsDigit(text[i])) i++;
            if (!int.TryParse(text.Substring(start, i - start), out major)) return false;

            if (i < text.Length && text[i] == '.')
            {
                i++;
                int minorStart = i;
                while (i < text.Length && char.IsDigit(text[i])) i++;
                // If no digits follow the dot, parsing fails, minor stays 0 and the result is
                // still true.
                int.TryParse(text.Substring(minorStart, i - minorStart), out minor);
            }
            return true;
        }

        private async UniTask<LatestVersionInfo> FetchLatest()
        {
            using (UnityWebRequest request = UnityWebRequest.Get(LATEST_URL))
            {
                // Both the exception path and the result check below return null, so callers never
                // see partial data.
                request.timeout = REQUEST_TIMEOUT_SECONDS;
                try
                {
                    await request.SendWebRequest();
                }
                catch (UnityWebRequestException e)
                {
                    Debug.LogWarning($"[UpdateCheck] latest.json を取得できませんでした: {e}");
                    return null;
                }

                // This check catches a request that ends without success but without throwing.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[UpdateCheck] latest.json を取得できませんでした: " + request.error);
                    return null;
                }

                return ParseLatest(request.downloadHandler.text);
            }
        }

        private static LatestVersionInfo ParseLatest(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                Debug.LogError("[UpdateCheck] latest.json が空です");
                return null;
            }

            try
            {
                LatestVersionInfo info = JsonUtility.FromJson<LatestVersionInfo>(json);
                // A missing buildNum deserializes as 0, so 0 or a negative value marks the feed
                // unusable.
                if (info == null || info.buildNum <= 0)
                {
                    Debug.LogError("[UpdateCheck] latest.json に buildNum がありません");
                    return null;
                }
                return info;
            }
            catch (ArgumentException e)
            {
                // JsonUtility reports malformed JSON with ArgumentException, which is logged and
                // turned into null.
                Debug.LogError($"[UpdateCheck] latest.json を解釈できません: {e}");
                return null;
            }
        }
    }
}
