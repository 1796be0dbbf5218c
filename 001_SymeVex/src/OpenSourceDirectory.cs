/*
 * Logs a message, then opens the Source folder under the runtime persistent data path through
 * Application.OpenURL.
 */
using UnityEngine;
using SymeVex.Content;

public class OpenSourceDirectory: MonoBehaviour
{
    public void Open()
    {
        Debug.Log("OpenSourceDirectory");
        Application.OpenURL(ContentPathManager.RunTimeSymeVexPersistentDataPath + "/Source");
    }
}
