/*
 * Undoable edit of the x component of a layer's rect mask softness, a Vector2Int. Undo applies
 * preStr and Redo applies newStr, each parsed as an integer, and y stays unchanged. The input
 * field's caret then moves to the end of that string.
 */
using SymeVex.Layer;
using TMPro;
using UnityEngine;

namespace SymeVex.Command
{
    public class LayerRectMaskSoftXEditCommand : LayerPropertyEditCommandAbstract
    {
        /// <summary>
        /// ps becomes preStr, the value Undo restores; newStr is not set here.
        /// </summary>
        public LayerRectMaskSoftXEditCommand(string tGUID,string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
        {
            preStr = ps;
            targetLayerGUID = tGUID;
            togglePropertyGroup = tpg;
            layerList = ll;
            inputField = inputF;
        }

        public override void Undo()
        {
            LayerAbstract target = FindLayerAbstract();
            // Vector2Int is a struct, so changing this copy has no effect until it is assigned
            // back below.
            Vector2Int currentRectMaskSoftness = target.currentRectMaskSoftness.Value;
            int tryParseNum = 0;

            // Text that is not a whole number falls back to 0. For example, "12" gives 12, while
            // "" or "1.5" gives 0.
            if(int.TryParse(preStr,out tryParseNum))
            {
                currentRectMaskSoftness.x = tryParseNum;
            }
            else
            {
                currentRectMaskSoftness.x = 0;
            }

            target.currentRectMaskSoftness.Value = currentRectMaskSoftness;
            // Setting stringPosition to the string's length puts the caret after its last
            // character.
            inputField.stringPosition = preStr.Length;

        }

        public override void Redo()
        {
            LayerAbstract target = FindLayerAbstract();
            Vector2Int currentRectMaskSoftness = target.currentRectMaskSoftness.Value;
            int tryParseNum = 0;

            if (int.TryParse(newStr, out tryParseNum))
            {
                currentRectMaskSoftness.x = tryParseNum;
            }
            else
            {
                currentRectMaskSoftness.x = 0;
            }

            target.currentRectMaskSoftness.Value = currentRectMaskSoftness;

            inputField.stringPosition = newStr.Length;
        }
    }
}
