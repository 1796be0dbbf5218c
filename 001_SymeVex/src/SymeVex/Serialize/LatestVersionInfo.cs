/*
 * The update feed's JSON shape, filled by JsonUtility. buildNum drives every comparison, and
 * notify gates the startup prompt.
 */
using System;

namespace SymeVex.Serialize
{
    [Serializable]
    public class LatestVersionInfo
    {
        public string version;
        public int buildNum;
        public string commitSha;
        public string releasedAt;
        public bool notify;
        public LocalizedText title;
        public LocalizedText notesUrl;
        public LatestArtifact[] artifacts;
        public LatestLinks links;
    }
}
