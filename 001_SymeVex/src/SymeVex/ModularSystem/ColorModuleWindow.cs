/*
 * Keeps the module's color picker and the pop-out window's color picker in step: a change on
 * either one is written into the other, and SetupUI, which runs at the end of the base Awake,
 * starts the window from the module's color.
 */
using HSVPicker;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class ColorModuleWindow : ModuleWindow
    {
        [Header("Custom")]
        [SerializeField] private ColorPicker moduleColorPicker;
        [SerializeField] private ColorPicker windowColorPicker;

        public override void SetupUI()
        {
            moduleColorPicker.onValueChanged.AsObservable().Subscribe(col =>
            {
                windowColorPicker.CurrentColor = col;
            }).AddTo(this);
            
            windowColorPicker.onValueChanged.AsObservable().Subscribe(col =>
            {
                moduleColorPicker.CurrentColor = col;
            }).AddTo(this);

            windowColorPicker.CurrentColor = moduleColorPicker.CurrentColor;
        }
    }
}
