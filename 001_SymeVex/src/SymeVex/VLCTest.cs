/*
 * Declares an empty component with no fields or methods.
 */
using UnityEngine;
using LibVLCSharp;

namespace SymeVex
{
    public class VLCTest : MonoBehaviour
    {
    }
}
