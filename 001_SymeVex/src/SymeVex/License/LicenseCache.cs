/*
 * Serializable data holders for license state: LicenseCache keeps the locally stored license
 * record. Their lowercase public fields are the names a JSON serializer would read and write.
 */
using System;
using Newtonsoft.Json;

namespace SymeVex.License
{
    [Serializable]
    public class LicenseCache
    {
        public string pixivId;
        public string expires;
        public string lastVerified;
        public string cachedUntil;
        public bool isDemoSkip;
        public bool isTrial;
        public string source;
        public string discordId;
        public string tier;
        public string signedToken;
        public string accountId;
        public bool deviceLimited;
    }

    /// <summary>
    /// Reply shape of a license verification call, where valid, error and pending report the
    /// outcome.
    /// </summary>
    [Serializable]
    public class LicenseVerifyResponse
    {
        public bool valid;
        public string expires;
        public string plan;
        public string error;
        public bool pending;
    }
}
