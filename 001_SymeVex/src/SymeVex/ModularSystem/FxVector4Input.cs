/*
 * Vector4 input with a serialized TextMeshPro text exposed read-only as Text.
 */
using TMPro;
using UnityEngine;
namespace SymeVex.ModularSystem
{
    public class FxVector4Input : Vector4Input
    {
        [SerializeField] TMP_Text text;
        public TMP_Text Text => text;
    }
}
