/*
 * Checks license tokens issued as RS256 JWTs and returns their claims. VerifyAndParse splits the
 * token and checks the RSA SHA-256 signature over header.payload against the public key in
 * DiscordAuthConfig. It then decodes the payload and requires the configured issuer and an expiry
 * later than now. Every failure returns null instead of throwing, so callers need only a null
 * check.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SymeVex.License.Discord
{
    /// <summary>ライセンストークン（JWT）のクレーム。</summary>
    [Serializable]
    public class LicenseClaims
    {
        public string iss;
        public string sub;
        public string tier;
        /// <summary>発行元の種別。</summary>
        public string src;
        /// <summary>所持台数。</summary>
        public int seats;
        public string discord_id;
        public string install_id;
        public string machine_id;
        public long iat;          // 発行時刻（Unix 秒）
        /// <summary>
        /// Expiry in Unix seconds, compared with the current UTC time.
        /// </summary>
        public long exp;
    }

    /// <summary>
    /// アカウントサーバーが署名した token（RS256）を検証する。
    /// </summary>
    public static class LicenseTokenVerifier
    {
        /// <summary>token を検証して claims を返す。署名不正・期限切れ・iss 不一致なら null。</summary>
        public static LicenseClaims VerifyAndParse(string jwt)
        {
            if (string.IsNullOrEmpty(jwt)) return null;
            string[] parts = jwt.Split('.');
            // Requires exactly three dot-separated segments. The header segment is never decoded.
            if (parts.Length != 3) return null;

            byte[] signature;
            try
            {
                // Undecodable base64url in the signature segment returns null.
                signature = Base64UrlDecode(parts[2]);
            }
            catch
            {
                return null;
            }

            // The signature covers the first two segments exactly as received, and it is checked
            // before the payload is decoded.
            string signingInput = parts[0] + "." + parts[1];
            if (!VerifySignature(signingInput, signature))
            {
                Debug.LogWarning("[LicenseToken] signature invalid");
                return null;
            }

            LicenseClaims claims;
            try
            {
                string claimsJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                claims = JsonUtility.FromJson<LicenseClaims>(claimsJson);
            }
            catch
            {
                return null;
            }

            // iss must equal TokenIssuer exactly, so a missing iss fails.
            if (claims == null || claims.iss != DiscordAuthConfig.TokenIssuer) return null;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // An exp equal to now already counts as expired: with exp 1000 and now 1000, the
            // result is null.
            if (claims.exp <= now)
            {
                Debug.LogWarning("[LicenseToken] expired");
                return null;
            }
            return claims;
        }

        public static DateTime UnixToUtc(long unixSeconds) =>
            DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;

        private static bool VerifySignature(string signingInput, byte[] signature)
        {
            try
            {
                // The public key is rebuilt on every call from the base64url modulus and exponent.
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Base64UrlDecode(DiscordAuthConfig.SigningKeyModulusB64Url),
                        Exponent = Base64UrlDecode(DiscordAuthConfig.SigningKeyExponentB64Url),
                    });
                    byte[] data = Encoding.UTF8.GetBytes(signingInput);
                    // PKCS#1 v1.5 padding with SHA-256 is the RS256 algorithm.
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception e)
            {
                // Any exception, for example malformed key bytes, is treated as a failed
                // signature.
                Debug.LogError("[LicenseToken] verify error: " + e.Message);
                return false;
            }
        }

        // base64url（"-_"、末尾 "=" 省略）を .NET の標準 Base64 に戻して decode する。
        private static byte[] Base64UrlDecode(string input)
        {
            string s = input.Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding: a 6-character input gets "==" and becomes 8. A length
            // of 1 mod 4 cannot be valid, so FromBase64String throws and the callers catch it.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "=";  break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
