/*
 * Serializable folder record holding an id, a name, the ids of its contents and a sort mode.
 */
using System.Collections.Generic;

namespace SymeVex.VirtualFileSystem
{
    [System.Serializable]
    public class VirtualFolder
    {
        public string guid;
        public string name;
        public List<string> contentGuids = new();
        public FolderSortMode sortMode;
    }
}
