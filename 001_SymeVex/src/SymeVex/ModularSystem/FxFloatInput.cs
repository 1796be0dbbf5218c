/*
 * Float input with a serialized TextMeshPro text exposed read-only as Text.
 */
using TMPro;
using UnityEngine;
namespace SymeVex.ModularSystem
{
    public class FxFloatInput : FloatInput
    {
        [SerializeField] TMP_Text text;
        public TMP_Text Text => text;
    }
}
