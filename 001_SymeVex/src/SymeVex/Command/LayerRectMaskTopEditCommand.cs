/*
 * Undoable edit of a layer's rect mask top value, held in the w component of a Vector4 padding.
 * Undo applies preStr and Redo applies newStr, each parsed as a float, and the caret moves to the
 * end of the applied string.
 */
using SymeVex.Layer;
using TMPro;
using UnityEngine;



namespace SymeVex.Command
{
    public class LayerRectMaskTopEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerRectMaskTopEditCommand(string tGUID, string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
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
            // The Vector4 struct is copied, so x, y and z keep their values when it is assigned
            // back.
            Vector4 currentRectMaskPadding = target.currentRectMaskPadding.Value;
            float tryParseNum = 0;

            // float.TryParse without a format provider uses the current culture. "2.5" gives 2.5
            // where the period is the decimal separator, and unparsable text gives 0.
            if (float.TryParse(preStr, out tryParseNum))
            {
                currentRectMaskPadding.w = tryParseNum;
            }
            else
            {
                currentRectMaskPadding.w = 0;
            }

            target.currentRectMaskPadding.Value = currentRectMaskPadding;
            inputField.stringPosition = preStr.Length;

        }

        public override void Redo()
        {
            LayerAbstract target = FindLayerAbstract();
            Vector4 currentRectMaskPadding = target.currentRectMaskPadding.Value;
            float tryParseNum = 0;

            if (float.TryParse(newStr, out tryParseNum))
            {
                currentRectMaskPadding.w = tryParseNum;
            }
            else
            {
                currentRectMaskPadding.w = 0;
            }

            target.currentRectMaskPadding.Value = currentRectMaskPadding;

            // The caret position uses newStr's length, matching the text this step applied.
            inputField.stringPosition = newStr.Length;
        }
    }
}
