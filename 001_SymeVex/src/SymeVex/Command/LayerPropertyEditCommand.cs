/*
 * Undoable edits of a layer's name, canvas position and rect-mask padding typed into a
 * TMP_InputField. Each command is built with the layer GUID and the text from before the edit, and
 * it receives the final text through UpdateNewStr. Invoke does nothing, so the layer changes only
 * through Undo and Redo. Both of these look the layer up again through FindLayerAbstract, which
 * also switches that layer's hierarchy toggle on, then write preStr or newStr into one property
 * and move the input caret to the end of that text. Numeric commands parse the text as a float and
 * fall back to 0 when parsing fails.
 */
using SymeVex.Layer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SymeVex.Command
{
    public abstract class LayerPropertyEditCommandAbstract : ICommand
    {
        protected string preStr = null;
        protected string newStr = null;
        protected string targetLayerGUID;
        protected TogglePropertyGroup togglePropertyGroup;
        protected ILayerList layerList;
        protected TMP_InputField inputField;
        
        /// <summary>
        /// Redo reads newStr, so this must be called before the first Redo. Later calls replace the
        /// stored text.
        /// </summary>
        public void UpdateNewStr(string str)
        {
            newStr = str;
        }
        
        public abstract void Undo();
        public abstract void Redo();

        public void Invoke()
        {
        }

        /// <summary>
        /// Searches the group's active hierarchy elements for one whose layer has targetLayerGUID,
        /// then returns the layer with that GUID from layerList. Returns null when the GUID is
        /// absent from either collection.
        /// </summary>
        protected LayerAbstract FindLayerAbstract()
        {
            foreach (var ld in togglePropertyGroup.ActiveLayerHierarchyViewElements)
            {
                if (ld.layerAbstract.CurrentGuid == targetLayerGUID)
                {
                    //guidが同じものが見つかったら
                    foreach (var l in layerList.GetLayerList())
                    {
                        if (l.CurrentGuid == targetLayerGUID)
                        {
                            // Turning the element's toggle on selects the edited layer in the
                            // hierarchy before its value is written.
                            ld.toggleProperty.Value = true;
                            return l;
                        }
                    }
                }
            }

            return null;
        }
    }
    #region レイヤーの名前エディットコマンド
    /// <summary>
    /// Restores or reapplies the currentLayerName text directly, with no parsing.
    /// </summary>
    public class LayerNameEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerNameEditCommand(string tGUID, string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
        {
            preStr = ps;
            targetLayerGUID = tGUID;
            togglePropertyGroup = tpg;
            layerList = ll;
            inputField = inputF;
        }
        
        /// <summary>
        /// Undo reads preStr, which is set only in the constructor, so it returns to the name the
        /// layer had before the edit began.
        /// </summary>
        public override void Undo()
        {
            FindLayerAbstract().currentLayerName.Value = preStr;
            // stringPosition places the caret after the last character. For example, after
            // restoring "Layer 1" it is set to 7.
            inputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            // Redo writes newStr; for example, with preStr "Back" and newStr "Sky", Undo and Redo
            // alternate between the two names.
            FindLayerAbstract().currentLayerName.Value = newStr;
            inputField.stringPosition = newStr.Length;
        }
    }
    #endregion

    #region レイヤーのカンバスPosXエディットコマンド
    /// <summary>
    /// Changes only the x component of currentCanvasPos and leaves y and z as they were read.
    /// </summary>
    public class LayerPosXEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerPosXEditCommand(string tGUID, string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
        {
            preStr = ps;
            targetLayerGUID = tGUID;
            togglePropertyGroup = tpg;
            layerList = ll;
            inputField = inputF;
        }
        
        public override void Undo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentCanvasPos.Value;
            // float.TryParse without a culture argument uses the current culture. Text such as
            // "abc" or an empty field gives x = 0.
            if (float.TryParse(preStr, out var result))
            {
                vector.x = result;
            }
            else
            {
                vector.x = 0f;
            }
            
            // The edited vector is written back through Value, which is how the property receives
            // the new component.
            layer.currentCanvasPos.Value = vector;
            inputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentCanvasPos.Value;
            if (float.TryParse(newStr, out var result))
            {
                vector.x = result;
            }
            else
            {
                vector.x = 0f;
            }
            
            layer.currentCanvasPos.Value = vector;
            // Example: newStr "-3.25" sets x to -3.25 and puts the caret at position 5.
            inputField.stringPosition = newStr.Length;
        }
    }
    #endregion
    
    #region レイヤーのカンバスPosYエディットコマンド
    /// <summary>
    /// Follows the same pattern as the x command but writes the y component of currentCanvasPos.
    /// </summary>
    public class LayerPosYEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerPosYEditCommand(string tGUID, string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
        {
            preStr = ps;
            targetLayerGUID = tGUID;
            togglePropertyGroup = tpg;
            layerList = ll;
            inputField = inputF;
        }
        
        public override void Undo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentCanvasPos.Value;
            if (float.TryParse(preStr, out var result))
            {
                vector.y = result;
            }
            else
            {
                // An unparsable previous text, such as an empty field, restores y as 0 rather than
                // its earlier number.
                vector.y = 0f;
            }
            
            layer.currentCanvasPos.Value = vector;
            inputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentCanvasPos.Value;
            if (float.TryParse(newStr, out var result))
            {
                vector.y = result;
            }
            else
            {
                vector.y = 0f;
            }
            
            layer.currentCanvasPos.Value = vector;
            inputField.stringPosition = newStr.Length;
        }
    }
    #endregion

    #region レイヤーのカンバスPosZエディットコマンド
    /// <summary>
    /// Writes the z component of currentCanvasPos. Unparsable text sets z to 0.
    /// </summary>
    public class LayerPosZEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerPosZEditCommand(string tGUID, string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
        {
            preStr = ps;
            targetLayerGUID = tGUID;
            togglePropertyGroup = tpg;
            layerList = ll;
            inputField = inputF;
        }
        
        public override void Undo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentCanvasPos.Value;
            if (float.TryParse(preStr, out var result))
            {
                vector.z = result;
            }
            else
            {
                vector.z = 0;
            }
            
            layer.currentCanvasPos.Value = vector;
            inputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentCanvasPos.Value;
            if (float.TryParse(newStr, out var result))
            {
                vector.z = result;
            }
            else
            {
                vector.z = 0f;
            }
            
            layer.currentCanvasPos.Value = vector;
            inputField.stringPosition = newStr.Length;
        }
    }
    #endregion
    
    #region レイヤーのレクトマスクBottomエディットコマンド
    /// <summary>
    /// Rect-mask padding is stored per side in one vector, and this command treats y as the bottom
    /// edge.
    /// </summary>
    public class LayerRectMaskBottomEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerRectMaskBottomEditCommand(string tGUID, string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
        {
            preStr = ps;
            targetLayerGUID = tGUID;
            togglePropertyGroup = tpg;
            layerList = ll;
            inputField = inputF;
        }
        
        public override void Undo()
        {
            var layer = FindLayerAbstract();
            // Only y is replaced; the other sides keep the values read here.
            var vector = layer.currentRectMaskPadding.Value;
            if (float.TryParse(preStr, out var result))
            {
                vector.y = result;
            }
            else
            {
                vector.y = 0f;
            }
            
            layer.currentRectMaskPadding.Value = vector;
            inputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentRectMaskPadding.Value;
            // Redo parses newStr the same way. For example, "4" sets the bottom padding to 4 and
            // the caret to 1.
            if (float.TryParse(newStr, out var result))
            {
                vector.y = result;
            }
            else
            {
                vector.y = 0f;
            }
            
            layer.currentRectMaskPadding.Value = vector;
            inputField.stringPosition = newStr.Length;
        }
    }
    #endregion
    
    #region レイヤーのレクトマスクLeftエディットコマンド
    /// <summary>
    /// Left edge of the rect-mask padding, stored in x.
    /// </summary>
    public class LayerRectMaskLeftEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerRectMaskLeftEditCommand(string tGUID, string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
        {
            preStr = ps;
            targetLayerGUID = tGUID;
            togglePropertyGroup = tpg;
            layerList = ll;
            inputField = inputF;
        }
        
        public override void Undo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentRectMaskPadding.Value;
            if (float.TryParse(preStr, out var result))
            {
                vector.x = result;
            }
            else
            {
                vector.x = 0f;
            }
            
            layer.currentRectMaskPadding.Value = vector;
            inputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentRectMaskPadding.Value;
            if (float.TryParse(newStr, out var result))
            {
                vector.x = result;
            }
            else
            {
                vector.x = 0f;
            }
            
            layer.currentRectMaskPadding.Value = vector;
            inputField.stringPosition = newStr.Length;
        }
    }
    #endregion
    
    #region レイヤーのレクトマスクRightエディットコマンド
    /// <summary>
    /// Right edge of the rect-mask padding, stored in z. With Left in x and Bottom in y, each of
    /// these three commands touches a different component.
    /// </summary>
    public class LayerRectMaskRightEditCommand : LayerPropertyEditCommandAbstract
    {
        public LayerRectMaskRightEditCommand(string tGUID, string ps, TogglePropertyGroup tpg, ILayerList ll, TMP_InputField inputF)
        {
            preStr = ps;
            targetLayerGUID = tGUID;
            togglePropertyGroup = tpg;
            layerList = ll;
            inputField = inputF;
        }
        
        public override void Undo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentRectMaskPadding.Value;
            if (float.TryParse(preStr, out var result))
            {
                vector.z = result;
            }
            else
            {
                vector.z = 0f;
            }
            
            layer.currentRectMaskPadding.Value = vector;
            inputField.stringPosition = preStr.Length;
        }

        public override void Redo()
        {
            var layer = FindLayerAbstract();
            var vector = layer.currentRectMaskPadding.Value;
            if (float.TryParse(newStr, out var result))
            {
                vector.z = result;
            }
            else
            {
                vector.z = 0f;
            }
            
            layer.currentRectMaskPadding.Value = vector;
            // The caret goes after the redone text; for example, "10" leaves it at 2.
            inputField.stringPosition = newStr.Length;
        }
    }
    #endregion
}
