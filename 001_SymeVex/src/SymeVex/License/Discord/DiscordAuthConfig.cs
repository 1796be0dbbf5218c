namespace SymeVex.License.Discord
{
    /// <summary>
    /// Discord OAuth / license-server の接続設定。
    /// </summary>
    public static class DiscordAuthConfig
    {
        /// <summary>アカウントサーバー（本番）の Base URL</summary>
        public const string ProductionAccountsBaseUrl = "https://accounts.vj-app.example";

        /// <summary>symevex Discord application の OAuth2 client id</summary>
        public const string DiscordClientId = "YOUR_DISCORD_CLIENT_ID";

        /// <summary>Discord OAuth2 scope</summary>
        public const string Scope = "identify";

        /// <summary>ループバックの既定ポート（占有されていたら FallbackPorts を順に試す）</summary>
        public const int RedirectPort = 51847;

        /// <summary>トークン検証用の公開鍵（RS256 / n, e）— base64url</summary>
        public const string SigningKeyModulusB64Url = "2QkNwieniL1RXO2Kx6C5gdXtR6we1BjOAEHDjK5b253ePeHPA9nKG89zsQAuCzaXlPp_TPiyZ0T8ttFqZrQhwCz9Pjlk1rNyxRnmBh6ulz_OvZqpyhB_cFIexHMyfFzJWzx7XVAEBLi3mJxQRcCqi9pX5iWKwDSEZTWVCMntLn_K-2I2JaiQkaT6qQ5nEadujyK1h8XNpmfTCpH670dzeITvVOvIHyr6UVCwG1_IqYweIIVZiEDP9RZwunanS6lN5iJR5TWw58N_gXQXrZ2dsUahTHrzoPyKCBVjmBBtyml8wHjw9tHH6U2rLJ5HXqaR3TqEcAyyM2z8kiBpl_5_Zw";
        /// <summary>
        /// Modulus and exponent are base64url and are decoded on each verification in
        /// LicenseTokenVerifier. Rotating the server's signing key means replacing both, or every
        /// token fails the signature check.
        /// </summary>
        public const string SigningKeyExponentB64Url = "AQAB";

        /// <summary>JWT の iss</summary>
        public const string TokenIssuer = "symevex-accounts";

        /// <summary>公式 Web ページの Base URL。</summary>
        public const string ProductionWebsiteBaseUrl = "https://vj-app.example";

        /// <summary>外部決済サイトの購入ページ（日本語＝Fanbox）</summary>
        public const string PurchaseUrlJa = "https://creator.fanbox.example/plans";

        /// <summary>外部決済サイトの購入ページ（英語＝Patreon）</summary>
        public const string PurchaseUrlEn = "https://www.patreon.com/ExampleCreator";

        /// <summary>Discord 連携手順ガイド（Fanbox ヘルプ）</summary>
        public const string LinkGuideUrlJa = "https://fanbox.pixiv.help/hc/ja/articles/48307814312729-Discord%E9%80%A3%E6%90%BA%E3%82%92%E5%A7%8B%E3%82%81%E3%82%8B-%E6%94%AF%E6%8F%B4%E8%80%85%E5%90%91%E3%81%91";

        /// <summary>Discord 連携手順ガイド（Patreon サポート記事）</summary>
        public const string LinkGuideUrlEn = "https://support.patreon.com/hc/en-us/articles/212052266-Getting-Discord-access";

        /// <summary>SymeVex Discord サーバー招待リンク</summary>
        public const string InviteUrl = "https://discord.gg/EXAMPLE_INVITE";

        /// <summary>
        /// アカウント URL（dev では <see cref="DevOverrides"/> で差し替え可）。
        /// </summary>
        public static string AccountsBaseUrl => DevOverrides.AccountsBaseUrl ?? ProductionAccountsBaseUrl;

        /// <summary>loopback の callback URI（ポートは衝突回避で動的）</summary>
        public static string RedirectUri(int port) => $"http://127.0.0.1:{port}/callback";

        /// <summary>公式ページの Base URL（dev では <see cref="DevOverrides"/> で差し替え可）。</summary>
        public static string WebsiteBaseUrl => DevOverrides.WebsiteBaseUrl ?? ProductionWebsiteBaseUrl;

        /// <summary>公式ページ等で使う表示言語（Web 側の対応言語で正規化）。</summary>
        private static string WebsiteLang
        {
            get
            {
                // Read fresh on each access, so AccountPageUrl and BuyPageUrl follow a language
                // switch without a restart.
                var lang = Localization.Loc.CurrentLanguage;
                // Only ja and ko pass through. Anything else, including null or de, becomes en, so
                // the site always gets a language it serves.
                return (lang == "ja" || lang == "ko") ? lang : "en";
            }
        }

        /// <summary>アカウント画面 URL（言語別。ログインは return_to + state のブラウザ往復で行う）。</summary>
        public static string AccountPageUrl => $"{WebsiteBaseUrl}/{WebsiteLang}/account/";

        /// <summary>購入ページ URL（言語別）。</summary>
        public static string BuyPageUrl => $"{WebsiteBaseUrl}/{WebsiteLang}/buy/";

        /// <summary>
        /// 日本語環境か（外部ページ＝購入/連携手順の URL 選択に使う。
        /// 公式ページの言語（<see cref="WebsiteLang"/>）とは別物で、日本語以外はすべて英語版）。
        /// </summary>
        private static bool UsesFanbox => Localization.Loc.CurrentLanguage == "ja";

        /// <summary>外部決済サイトの購入ページ URL（現在の言語に応じて Fanbox / Patreon）。</summary>
        public static string PurchaseUrl => UsesFanbox ? PurchaseUrlJa : PurchaseUrlEn;

        /// <summary>Discord 連携手順ガイド URL（現在の言語に応じて Fanbox / Patreon ヘルプ記事）。</summary>
        public static string LinkGuideUrl => UsesFanbox ? LinkGuideUrlJa : LinkGuideUrlEn;

        /// <summary>第一候補ポートが塞がっていた時の次点</summary>
        public static readonly int[] FallbackPorts = { 51848, 51849 };

        /// <summary>
        /// 開発用の上書き。このビルドでは常に null（本番 URL を使う）。
        /// </summary>
        public static class DevOverrides
        {
            /// <summary>非 null ならアカウントサーバーの Base URL をこれに向ける（末尾スラッシュなし）。</summary>
            public static string AccountsBaseUrl => Get("SYMEVEX_ACCOUNTS_URL", "accounts");

            /// <summary>非 null なら公式ページの Base URL をこれに向ける（末尾スラッシュなし）。</summary>
            public static string WebsiteBaseUrl => Get("SYMEVEX_WEBSITE_URL", "website");

            /// <summary>
            /// Returning null makes each ?? in AccountsBaseUrl and WebsiteBaseUrl choose the
            /// Production constant.
            /// </summary>
            private static string Get(string envName, string fileKey) => null;
        }
    }
}
