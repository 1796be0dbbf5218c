/*
 * Base for components that turn a LayerPropertyEditor input field into undoable edits. It holds
 * the scene references, the pre-edit text, a first-input flag and the subscriptions, and leaves
 * SelectInput to each subclass.
 */
using System;
using System.Collections.Generic;
using SymeVex.Layer;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Command
{
    public abstract class LayerPropertyEditorCommandHandlerAbstract : MonoBehaviour
    {
        [SerializeField] protected LayerPropertyEditor layerPropertyEditor;
        [SerializeField] protected TogglePropertyGroup togglePropertyGroup;
        [SerializeField] protected LayerStructureManager layerStructureManager;
        [Space]
        [SerializeField] protected TMP_InputField targetInput;
        protected string preStr;
        protected List<IDisposable> disposables = new List<IDisposable>();
        protected bool isFirstInput;

        public abstract void SelectInput();
    }
}
