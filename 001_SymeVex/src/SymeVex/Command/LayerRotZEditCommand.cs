/*
 * Undoable edit of the z rotation of a layer's canvas. preStr for Undo or newStr for Redo is
 * parsed as a float into z, with x and y kept. The caret then goes to the end of the applied
 * string.
 */
using SymeVex.Layer;
using TMPro;
using UnityEngine;




namespace SymeVex.Command
{
    public class LayerRotZEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerRotZEditCommand(string tGUID,string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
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
            Vector3 currentCanvasRot = target.currentCanvasRot.Value;
            float tryParseNum = 0;

            // "-30" gives -30, and text that does not parse gives 0.
            if (float.TryParse(preStr, out tryParseNum))
            {
                currentCanvasRot.z = tryParseNum;
            }
            else
            {
                currentCanvasRot.z = 0;
            }

            target.currentCanvasRot.Value = currentCanvasRot;
            inputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            LayerAbstract target = FindLayerAbstract();
            Vector3 currentCanvasRot = target.currentCanvasRot.Value;
            float tryParseNum = 0;

            if (float.TryParse(newStr, out tryParseNum))
            {
                currentCanvasRot.z = tryParseNum;
            }
            else
            {
                currentCanvasRot.z = 0;
            }

            // Only z differs from the value read above when the vector is written back.
            target.currentCanvasRot.Value = currentCanvasRot;
            inputField.stringPosition = newStr.Length;
        }
    }
}
