/*
 * A serializable parameterless UnityEvent, so fields of this type can be wired in the inspector.
 */
using System;
using UnityEngine;

namespace TelvaVik
{
    [Serializable]
    public class  TelvaVikEvent  :UnityEngine.Events.UnityEvent
    {
        
    }
}
