/*
 * Undoable edit of the y scale of a layer's canvas. Undo and Redo parse preStr and newStr as
 * floats into y of the Vector2 scale, leave x unchanged, and move the caret to the end of that
 * string.
 */
using SymeVex.Layer;
using TMPro;
using UnityEngine;




namespace SymeVex.Command
{
    public class LayerScaleYEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerScaleYEditCommand(string tGUID,string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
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
            Vector2 currentCanvasScale = target.currentCanvasScale.Value;
            float tryParseNum = 0;

            // A failed parse writes 0 to y. "2" gives 2, while "" gives 0.
            if (float.TryParse(preStr, out tryParseNum))
            {
                currentCanvasScale.y = tryParseNum;
            }
            else
            {
                currentCanvasScale.y = 0;
            }

            target.currentCanvasScale.Value = currentCanvasScale;
            inputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            LayerAbstract target = FindLayerAbstract();
            Vector2 currentCanvasScale = target.currentCanvasScale.Value;
            float tryParseNum = 0;

            if (float.TryParse(newStr, out tryParseNum))
            {
                currentCanvasScale.y = tryParseNum;
            }
            else
            {
                currentCanvasScale.y = 0;
            }

            // The copied Vector2 must be assigned back for the new y to reach the layer.
            target.currentCanvasScale.Value = currentCanvasScale;
            inputField.stringPosition = newStr.Length;
        }
    }
}
