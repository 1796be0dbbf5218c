/*
 * Shows or hides every toggle in the inspector-assigned mappingToggleList, leaving each one off
 * either way, and can prune entries whose objects have been destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityExtensions;

public class MappingToggleController : MonoBehaviour
{

    #region データ

    /// <summary>
    /// MidiMappingのトグルを管理するリスト
    /// </summary>
    public List<Toggle> mappingToggleList;


    #endregion

    /// <summary>
    /// 全てのマッピングトグルを表示する
    /// </summary>
    public void SetActiveMappingToggles()
    {
        foreach (Toggle toggle in mappingToggleList)
        {
            // The toggle is activated before it is cleared, so each mapping toggle comes back
            // visible and unselected.
            toggle.gameObject.SetActive(true);
            toggle.SetIsOnWithoutCallback(false);
        }
    }

    /// <summary>
    /// 全てのマッピングトグルを隠す
    /// </summary>
    public void SetInactiveMappingToggles()
    {
        foreach (Toggle toggle in mappingToggleList)
        {
            // The toggle is cleared before it is hidden, so none stays on while inactive.
            toggle.SetIsOnWithoutCallback(false);
            toggle.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Listをチェックし、nullの値を削除する
    /// </summary>
    public void CleanList()
    {
        // Walking from the end keeps unvisited indices valid after RemoveAt. For example, [a,
        // null, null] gives [a, null] at i=2, then [a] at i=1, then keeps a at i=0; a forward walk
        // would skip the second null.
        for (int i = mappingToggleList.Count - 1; i > -1; i--)
        {
            if (mappingToggleList[i] == null) mappingToggleList.RemoveAt(i);
        }
    }


}
