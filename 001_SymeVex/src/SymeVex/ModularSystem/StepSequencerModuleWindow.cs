/*
 * Mirrors a step sequencer module's controls into its pop-out window. Grid, side and view toggles
 * are paired by index with window toggles and copy each other's state without notifying. The play
 * toggles copy each other with notification, the window's up and down buttons trigger the module's
 * buttons, and the module's text is copied into the window every frame. SetupUI runs at the end of
 * the base Awake, and each pairing ends by copying the module's state to the window.
 */
using System.Collections.Generic;
using TMPro;
using UniRx;
using UniRx.Triggers;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class StepSequencerModuleWindow : ModuleWindow
    {
        [Header("Custom"), SerializeField] private List<Toggle> moduleGridToggles = new List<Toggle>();
        [SerializeField] private List<Toggle> windowGridToggles = new List<Toggle>();
        [Space]

        [SerializeField] private List<Toggle> sideModuleToggles = new List<Toggle>();
        [SerializeField] private List<Toggle> sideWindowToggles = new List<Toggle>();
        [Space]

        [SerializeField] private List<Toggle> viewModuleToggles = new List<Toggle>();
        [SerializeField] private List<Toggle> viewWindowToggles = new List<Toggle>();
        [Space]

        [SerializeField] private Toggle modulePlayToggle;
        [SerializeField] private Toggle windowPlayToggle;
        [Space]

        [SerializeField] private Button downModuleButton;
        [SerializeField] private Button downWindowButton;
        [SerializeField] private Button upModuleButton;
        [SerializeField] private Button upWindowButton;
        [Space]

        [SerializeField] private TMP_Text moduleText;
        [SerializeField] private TMP_Text windowText;

        public override void SetupUI()
        {
            // Each window list must be at least as long as its module list, since the same index
            // is read from both.
            for (int i = 0; i < moduleGridToggles.Count; i++)
            {
                // Each iteration captures its own pair, so every subscription updates only its
                // partner toggle.
                int index = i;
                var moduleToggle = moduleGridToggles[index];
                var windowToggle = windowGridToggles[index];
                
                moduleToggle.onValueChanged.AsObservable().Subscribe(x =>
                {
                    // Set without notify, so the copy does not start the partner's listener and
                    // the two toggles never call back into each other. Listeners on the module
                    // toggle also stay silent when the window toggle changes it.
                    windowToggle.SetIsOnWithoutNotify(x);
                }).AddTo(this);
    
                windowToggle.onValueChanged.AsObservable().Subscribe(x =>
                {
                    moduleToggle.SetIsOnWithoutNotify(x);
                }).AddTo(this);
                
                windowToggle.SetIsOnWithoutNotify(moduleToggle.isOn);
            }

            {
                modulePlayToggle.onValueChanged.AsObservable().Subscribe(x =>
                {
                    // Plain isOn here, so listeners on both play toggles run. The echo stops
                    // because a toggle does not raise onValueChanged when set to its current
                    // value.
                    windowPlayToggle.isOn = x;
                }).AddTo(this);
    
                windowPlayToggle.onValueChanged.AsObservable().Subscribe(x =>
                {
                    modulePlayToggle.isOn = x;
                }).AddTo(this);

                windowPlayToggle.isOn = modulePlayToggle.isOn;
            }

            for (int i = 0; i < sideModuleToggles.Count; i++)
            {
                int index = i;
                var moduleToggle = sideModuleToggles[index];
                var windowToggle = sideWindowToggles[index];
                
                moduleToggle.onValueChanged.AsObservable().Subscribe(x =>
                {
                    windowToggle.SetIsOnWithoutNotify(x);
                }).AddTo(this);
    
                windowToggle.onValueChanged.AsObservable().Subscribe(x =>
                {
                    moduleToggle.SetIsOnWithoutNotify(x);
                }).AddTo(this);
                
                windowToggle.SetIsOnWithoutNotify(moduleToggle.isOn);
            }

            {
                downWindowButton.onClick.AsObservable().Subscribe(_ =>
                {
                    // Invoking the module button's onClick runs the module's own click handlers,
                    // so the window buttons act the same as the module's.
                    downModuleButton.onClick.Invoke();
                }).AddTo(this);
    
                upWindowButton.onClick.AsObservable().Subscribe(_ =>
                {
                    upModuleButton.onClick.Invoke();
                }).AddTo(this);
            }

            // Copied every frame rather than on change, so the window text follows the module text
            // however it gets set.
            this.UpdateAsObservable().Subscribe(_ =>
            {
                windowText.text = moduleText.text;
            });

            for (int i = 0; i < viewModuleToggles.Count; i++)
            {
                int index = i;
                var moduleToggle = viewModuleToggles[index];
                var windowToggle = viewWindowToggles[index];
                
                moduleToggle.onValueChanged.AsObservable().Subscribe(x =>
                {
                    windowToggle.SetIsOnWithoutNotify(x);
                }).AddTo(this);
    
                windowToggle.onValueChanged.AsObservable().Subscribe(x =>
                {
                    moduleToggle.SetIsOnWithoutNotify(x);
                }).AddTo(this);
                
                windowToggle.SetIsOnWithoutNotify(moduleToggle.isOn);
            }
        }
    }
}
