/*
 * Placeholder context item with ID "empty". It has no action, selection response or removal; only
 * its priority, set from the inspector, varies.
 */
using RendaRo.ContextMenu;
using UnityEngine;
using UnityEngine.UI;

public class UIC3_EmptyContextItem : MonoBehaviour, I_UIC3_ContextItem
{
    public int priority;
    public string ID => "empty";

    public Color ObjectColor
    {
        get; set;
    }
    public int Priority => priority;

    public void Action()
    {
        
    }

    public void OnChangeSelection()
    {
        

    }

    public void Remove()
    {
        
    }
}
