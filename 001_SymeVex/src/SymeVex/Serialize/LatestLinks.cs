/*
 * Fallback destinations: offline becomes the store target and site the public site.
 */
using System;

namespace SymeVex.Serialize
{
    [Serializable]
    public class LatestLinks
    {
        public string offline;
        public string site;
    }
}
