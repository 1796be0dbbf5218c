/*
 * Holds the license tier for this run and persists it in PlayerPrefs. Awake keeps a single
 * instance, creates a stable install id once, loads the JSON cache and runs ApplyStoredLicense,
 * which pins fixed editions and otherwise re-verifies the stored token. Every sign-in path
 * (Discord, browser account login, account refresh, pixiv id) ends in GrantFromToken, which
 * verifies the token, stores it with its source and expiry, and calls SetLicense. SetLicense
 * raises OnLicenseChanged only when the tier actually changes. Logout, and rejected account
 * sessions, clear the cache and re-apply it, returning to Demo.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SymeVex.License.Accounts;
using SymeVex.License.Discord;
using SymeVex.Localization;
using UnityEngine;

namespace SymeVex.License
{
    /// <summary>
    /// ライセンスの状態を持つ。版（<see cref="Edition"/>）はビルドで決まり、Enterprise は Studio、Standard は Standard に固定。
    /// Online 版は Demo で始まり、アカウント・Discord・pixiv の確認で受け取ったトークンの署名・発行元・期限を検証できたときだけ段階が上がる。
    /// 記録は PlayerPrefs "SymeVex_License"。保存したトークンも読み込むたびに検証し直す。
    /// </summary>
    public class LicenseManager : MonoBehaviour
    {
        private const string CacheKey = "SymeVex_License";
        /// <summary>
        /// Stored under its own key, so Logout, which deletes only CacheKey, keeps the install id.
        /// </summary>
        private const string InstallIdKey = "SymeVex_InstallId";
        /// <summary>
        /// Fixed at compile time; Edition and the edition checks derive from it, so with Online
        /// both the enterprise and standard checks are false.
        /// </summary>
        private const LicenseEdition BuildEdition = LicenseEdition.Online;
        /// <summary>
        /// Threshold for IsExpiringSoon: 0 to 7 days left, inclusive.
        /// </summary>
        private const int ExpiringSoonDays = 7;
        private static readonly DateTime PixivSunsetLastDay = new DateTime(2026, 9, 30);

        public static LicenseManager Instance { get; private set; }

        public static LicenseEdition Edition => BuildEdition;
        public static bool IsEnterpriseEdition => Edition == LicenseEdition.Enterprise;
        public static bool IsStandardEdition => Edition == LicenseEdition.Standard;
        /// <summary>認証もネットワークも使わない版。</summary>
        public static bool IsOfflineEdition => Edition != LicenseEdition.Online;
        /// <summary>
        /// Enterprise always counts as Studio; otherwise a live instance whose tier is Studio is
        /// required.
        /// </summary>
        public static bool HasStudio => IsEnterpriseEdition || (Instance != null && Instance.CurrentLicense == LicenseType.Studio);

        public event Action<LicenseType> OnLicenseChanged;

        /// <summary>
        /// Starts at Demo, so the SetLicense(Demo) in ApplyStoredLicense raises no event at
        /// startup.
        /// </summary>
        public LicenseType CurrentLicense { get; private set; } = LicenseType.Demo;
        public LicenseSource CurrentSource { get; private set; } = LicenseSource.None;
        public string CurrentPixivId => cache.pixivId;
        public string CurrentDiscordId => cache.discordId;
        public bool IsFullVersion => CurrentLicense != LicenseType.Demo;
        public bool IsPro => CurrentLicense == LicenseType.Pro;
        public bool IsDemo => CurrentLicense == LicenseType.Demo;
        /// <summary>
        /// Only checks that the cached token came from account login, not whether it still
        /// verifies.
        /// </summary>
        public bool HasAccountSession => cache.source == "account" && !string.IsNullOrEmpty(cache.signedToken);
        /// <summary>起動時にログインダイアログを出すか（Online 版で未認証、かつ Demo で続けると決めていない）。</summary>
        public bool NeedsLicenseDialog => !IsOfflineEdition && !IsFullVersion && !cache.isDemoSkip;
        /// <summary>
        /// Seat count from the last DeviceLimit answer; other answers leave the old value.
        /// </summary>
        public int LastAccountRefreshSeats { get; private set; }
        /// <summary>pixiv ブリッジの卒業期限（2026/9/30 まで。ライセンスダイアログの表示と同じ）を過ぎたか。</summary>
        public bool IsPixivSunset => DateTime.Now.Date > PixivSunsetLastDay;

        private LicenseCache cache = new LicenseCache();
        /// <summary>
        /// Null for fixed editions and for Demo; drives the expiry text and the day countdown.
        /// </summary>
        private DateTime? expiresUtc;
        private string installId;
        /// <summary>
        /// Unity's per-device identifier, sent with every verification request alongside installId.
        /// </summary>
        private string MachineId => SystemInfo.deviceUniqueIdentifier;

        private void Awake()
        {
            // A second instance destroys its whole GameObject and leaves the first one in charge.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Generated once and kept across runs: 32 hex digits from a GUID in "N" format.
            installId = PlayerPrefs.GetString(InstallIdKey, "");
            if (string.IsNullOrEmpty(installId))
            {
                installId = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(InstallIdKey, installId);
                PlayerPrefs.Save();
            }
            // The cache must be loaded before ApplyStoredLicense reads its token and source.
            LoadCache();
            ApplyStoredLicense();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ---- 状態 ----

        private void LoadCache()
        {
            string json = PlayerPrefs.GetString(CacheKey, "");
            // Empty or malformed JSON falls back to an empty cache instead of failing startup; a
            // null result is covered by ??.
            try { cache = string.IsNullOrEmpty(json) ? new LicenseCache() : JsonUtility.FromJson<LicenseCache>(json) ?? new LicenseCache(); }
            catch (ArgumentException) { cache = new LicenseCache(); }
        }

        private void SaveCache()
        {
            PlayerPrefs.SetString(CacheKey, JsonUtility.ToJson(cache));
            PlayerPrefs.Save();
        }

        /// <summary>版の固定を当て、Online 版では保存したトークンを検証できたときだけその段階にする。</summary>
        private void ApplyStoredLicense()
        {
            // Fixed editions ignore the cache entirely and report no source or expiry.
            if (IsEnterpriseEdition) { SetLicense(LicenseType.Studio, LicenseSource.None, null); return; }
            if (IsStandardEdition) { SetLicense(LicenseType.Standard, LicenseSource.None, null); return; }

            // Demo is set first, so a missing or rejected token leaves the user at Demo with the
            // stored source still shown.
            SetLicense(LicenseType.Demo, SourceOf(cache.source), null);
            if (string.IsNullOrEmpty(cache.signedToken)) return;
            // Re-verified on every load; any token VerifyAndParse rejects keeps the tier at Demo.
            LicenseClaims claims = LicenseTokenVerifier.VerifyAndParse(cache.signedToken);
            // Unknown tier strings map to Demo through TierOf.
            if (claims != null) SetLicense(TierOf(claims.tier), SourceOf(cache.source), LicenseTokenVerifier.UnixToUtc(claims.exp));
        }

        private void SetLicense(LicenseType type, LicenseSource source, DateTime? expires)
        {
            // Source and expiry update on every call, even when the tier stays the same; only a
            // tier change fires the event.
            CurrentSource = source;
            expiresUtc = expires;
            if (CurrentLicense == type) return;
            CurrentLicense = type;
            OnLicenseChanged?.Invoke(type);
        }

        /// <summary>検証済みトークンを記録し、その段階にする。検証できなければ何も与えず false。</summary>
        private bool GrantFromToken(string token, LicenseSource source, string sourceName)
        {
            // A failed verification leaves the cache and tier untouched.
            LicenseClaims claims = LicenseTokenVerifier.VerifyAndParse(token);
            if (claims == null) return false;
            cache.signedToken = token;
            cache.source = sourceName;
            cache.tier = claims.tier;
            // A token without discord_id keeps the Discord id stored earlier.
            cache.discordId = string.IsNullOrEmpty(claims.discord_id) ? cache.discordId : claims.discord_id;
            // Stored as round-trip "o" strings; ApplyStoredLicense recomputes the expiry from the
            // token, not from these fields.
            cache.expires = LicenseTokenVerifier.UnixToUtc(claims.exp).ToString("o");
            cache.lastVerified = DateTime.UtcNow.ToString("o");
            // A successful grant cancels an earlier choice to stay in Demo.
            cache.isDemoSkip = false;
            SaveCache();
            SetLicense(TierOf(claims.tier), source, LicenseTokenVerifier.UnixToUtc(claims.exp));
            return true;
        }

        private static LicenseType TierOf(string tier)
        {
            // Case-insensitive; null or unknown values give Demo, and "PRO" gives Pro.
            switch ((tier ?? "").ToLowerInvariant())
            {
                case "studio": return LicenseType.Studio;
                case "pro": return LicenseType.Pro;
                case "standard": return LicenseType.Standard;
                default: return LicenseType.Demo;
            }
        }

        private static LicenseSource SourceOf(string source)
        {
            // Case-sensitive, matching the exact names GrantFromToken stores.
            switch (source)
            {
                case "pixiv": return LicenseSource.Pixiv;
                case "discord": return LicenseSource.Discord;
                case "account": return LicenseSource.Account;
                default: return LicenseSource.None;
            }
        }

        // ---- 認証 ----

        public async Task<DiscordAuthResult> VerifyDiscordLicense(CancellationToken ct = default)
        {
            if (IsOfflineEdition) return new DiscordAuthResult { Status = DiscordAuthStatus.Error, Error = "offline_edition" };
            DiscordAuthResult result = await new DiscordOAuthClient().AuthenticateAsync(installId, MachineId, ct);
            // Ok のトークンはクライアントで検証済み。ここでも検証してから段階を与える。
            if (result.Status == DiscordAuthStatus.Ok) GrantFromToken(result.Token, LicenseSource.Discord, "discord");
            return result;
        }

        public async Task<AccountLoginResult> LoginViaBrowser(CancellationToken ct = default)
        {
            if (IsOfflineEdition) return new AccountLoginResult { Status = AccountLoginStatus.Error, Error = "offline_edition" };
            AccountLoginResult result = await new AccountWebLoginClient().LoginViaBrowserAsync(installId, MachineId, ct);
            ApplyAccountResult(result);
            return result;
        }

        /// <summary>アカウントのトークンを /v1/refresh で更新する（他の端末への移管を反映）。</summary>
        public async Task<AccountLoginStatus> RefreshAccountLicense()
        {
            // NoDevice also serves as "nothing to refresh" for offline builds or when there is no
            // account session.
            if (IsOfflineEdition || !HasAccountSession) return AccountLoginStatus.NoDevice;
            AccountLoginResult result = await new AccountWebLoginClient().RefreshAsync(cache.signedToken, installId, MachineId);
            ApplyAccountResult(result);
            return result.Status;
        }

        private void ApplyAccountResult(AccountLoginResult result)
        {
            switch (result.Status)
            {
                case AccountLoginStatus.Ok:
                    cache.accountId = result.AccountId;
                    // Set in memory first; in this path only GrantFromToken's save writes them,
                    // and only when the token verifies.
                    cache.deviceLimited = false;
                    GrantFromToken(result.Token, LicenseSource.Account, "account");
                    break;
                case AccountLoginStatus.DeviceLimit:
                    // A device limit keeps the current tier and token; only the seat count and the
                    // flag change.
                    LastAccountRefreshSeats = result.Seats;
                    cache.deviceLimited = true;
                    SaveCache();
                    break;
                case AccountLoginStatus.Unauthorized:
                case AccountLoginStatus.InvalidToken:
                    // サーバーがこの端末のセッションを認めない。
                    if (HasAccountSession) Logout();
                    break;
            }
        }

        /// <summary>pixiv ID でライセンスを確かめる（旧ブリッジ）。</summary>
        public async Task<LicenseVerifyResult> VerifyLicense(string pixivId)
        {
            // The pixiv id is saved before the request, so VerifyInBackground can re-check it even
            // if this attempt fails.
            if (IsOfflineEdition || string.IsNullOrEmpty(pixivId)) return LicenseVerifyResult.NotFound;
            cache.pixivId = pixivId;
            SaveCache();

            string body = JsonUtility.ToJson(new PixivVerifyRequest { pixiv_id = pixivId, install_id = installId, machine_id = MachineId });
            AccountsHttpResponse http;
            // Passes no cancellation token; a cancellation from the HTTP layer is still mapped to
            // NetworkError.
            try { http = await AccountsHttp.PostJsonAsync("/v1/pixiv/verify", body, CancellationToken.None); }
            catch (OperationCanceledException) { return LicenseVerifyResult.NetworkError; }
            if (!http.Reachable) return LicenseVerifyResult.NetworkError;

            PixivVerifyResponse response;
            // An unparsable body counts as NotFound, not as a network error.
            try { response = JsonUtility.FromJson<PixivVerifyResponse>(http.Text); }
            catch (ArgumentException) { return LicenseVerifyResult.NotFound; }
            if (response == null || !response.valid)
            {
                // The ?. lets a null response fall through to NotFound.
                switch (response?.error)
                {
                    case "expired": return LicenseVerifyResult.Expired;
                    case "trial_expired": return LicenseVerifyResult.TrialExpired;
                    default: return LicenseVerifyResult.NotFound;
                }
            }

            // "valid" だけでは段階を与えない。署名・発行元・期限を検証したトークンがあるときだけ。
            if (!GrantFromToken(response.token, LicenseSource.Pixiv, "pixiv")) return LicenseVerifyResult.NotFound;
            // The trial flag is set only after the token has verified.
            cache.isTrial = response.plan == "trial";
            SaveCache();
            return cache.isTrial ? LicenseVerifyResult.TrialValid : LicenseVerifyResult.Valid;
        }

        /// <summary>保存された pixiv ID を裏で確かめ直す（待たない）。</summary>
        public async void VerifyInBackground()
        {
            // Does nothing until a pixiv id has been entered once.
            if (string.IsNullOrEmpty(CurrentPixivId)) return;
            // The result is only logged; any tier change arrives through GrantFromToken and
            // OnLicenseChanged.
            LicenseVerifyResult result = await VerifyLicense(CurrentPixivId);
            Debug.Log("[License] background pixiv verification: " + result);
        }

        /// <summary>Demo で続ける（次の起動でダイアログを出さない）。</summary>
        public void SkipToDemo()
        {
            cache.isDemoSkip = true;
            SaveCache();
            // Fixed editions keep their tier; Online drops to Demo and keeps the current source.
            if (!IsOfflineEdition) SetLicense(LicenseType.Demo, CurrentSource, null);
        }

        /// <summary>記録を消して未認証に戻す。</summary>
        public void Logout()
        {
            // Deletes only the license cache; the install id stays.
            PlayerPrefs.DeleteKey(CacheKey);
            PlayerPrefs.Save();
            cache = new LicenseCache();
            // Re-applying with an empty cache sets Demo with source None, firing OnLicenseChanged
            // if the tier was higher.
            ApplyStoredLicense();
        }

        // ---- 期限と表示 ----

        public int GetDaysUntilExpiry()
        {
            // -1 means no expiry is known.
            if (expiresUtc == null) return -1;
            // Rounded up: 1.2 days left gives 2; an expired token gives 0 or a negative number.
            return (int)Math.Ceiling((expiresUtc.Value - DateTime.UtcNow).TotalDays);
        }

        public bool IsExpiringSoon()
        {
            int days = GetDaysUntilExpiry();
            // Example: 5 days gives true, 0 gives true, 8 gives false.
            return expiresUtc != null && days >= 0 && days <= ExpiringSoonDays;
        }

        public string GetLicenseStatusText()
        {
            if (IsEnterpriseEdition) return Loc.T("Studio (enterprise version)");
            // Example results: "Pro (Discord)", or just "Demo" when there is no source.
            string text = CurrentSource == LicenseSource.None
                ? CurrentLicense.ToString()
                : $"{CurrentLicense} ({CurrentSource})";
            // The UTC expiry is converted to local time and shown as a date only.
            if (expiresUtc != null) text += " " + Loc.T("until {0}", expiresUtc.Value.ToLocalTime().ToString("yyyy-MM-dd"));
            return text;
        }

        /// <summary>pixiv 確認の応答。段階はサーバーが署名した token からだけ決まる。</summary>
        [Serializable]
        private class PixivVerifyResponse : LicenseVerifyResponse
        {
            /// <summary>
            /// Signed token the client verifies itself; "valid" alone grants nothing.
            /// </summary>
            public string token;
        }

        [Serializable]
        private class PixivVerifyRequest
        {
            /// <summary>
            /// Field names match the JSON keys JsonUtility writes into the request body.
            /// </summary>
            public string pixiv_id;
            public string install_id;
            public string machine_id;
        }
    }
}
