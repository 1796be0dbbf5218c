/*
 * An empty MonoBehaviour that adds no behavior to its GameObject.
 */
using UnityEngine;
using LibVLCSharp;

namespace SymeVex
{
    public class TrackInfoTest : MonoBehaviour
    {
    }
}
