/*
 * Enumerations for the licensing state: the tier granted, where the license came from, the outcome
 * of a pixiv ID check, and which build edition is running.
 */
namespace SymeVex.License
{
    /// <summary>ライセンスの段階。</summary>
    public enum LicenseType
    {
        Demo,
        Standard,
        Pro,
        Studio,
    }

    /// <summary>現在のライセンスをどこで得たか。</summary>
    public enum LicenseSource
    {
        /// <summary>
        /// As the zero member, None is the value of any LicenseSource field that was never set.
        /// </summary>
        None,
        Pixiv,
        Discord,
        Account,
    }

    /// <summary>pixiv ID によるライセンス確認（旧ブリッジ）の結果。</summary>
    public enum LicenseVerifyResult
    {
        Valid,
        CachedValid,
        TrialValid,
        NotFound,
        Expired,
        TrialExpired,
        NetworkError,
    }

    /// <summary>
    /// ビルドの版。Online はアカウント等で認証する。Standard（買い切り）と Enterprise（Studio 固定）はオフラインで認証しない。
    /// </summary>
    public enum LicenseEdition
    {
        Online,
        Standard,
        Enterprise,
    }
}
