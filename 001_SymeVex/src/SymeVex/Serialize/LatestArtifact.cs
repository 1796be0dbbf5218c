/*
 * One downloadable build entry, matched by key and checked against minOs.
 */
using System;

namespace SymeVex.Serialize
{
    [Serializable]
    public class LatestArtifact
    {
        public string key;
        public string url;
        public long size;
        public string sha256;
        public string minOs;
    }
}
