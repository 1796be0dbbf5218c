/*
 * Keeps the list of open SpoutBrowser windows: the factory adds each window it creates, and
 * SpoutBrowser.Delete removes it before destroying it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.Content
{
    public class SpoutBrowserManager : MonoBehaviour
    {
        [SerializeField]
        private List<SpoutBrowser> spoutBrowserList = new List<SpoutBrowser>();

        public List<SpoutBrowser> SpoutBrowserList => spoutBrowserList;

        public void Add(SpoutBrowser spoutBrowser)
        {
            spoutBrowserList.Add(spoutBrowser);
        }

        public void Remove(SpoutBrowser spoutBrowser)
        {
            // Removes the first matching entry; does nothing if the browser is not listed.
            spoutBrowserList.Remove(spoutBrowser);
        }
    }
}
