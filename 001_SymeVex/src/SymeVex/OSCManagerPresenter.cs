/*
 * Binds OSCManager's reactive settings to an OSCManagerView, built from toggles, text fields and
 * an address dropdown, in both directions. Manager-to-view updates use the WithoutNotify setters,
 * so the view's change events do not fire back into the manager. View-to-manager updates ignore
 * empty text and, for ports, text that is not an integer.
 */
using UnityEngine;
using UniRx;
using UniRx.Triggers;
using TMPro;

namespace SymeVex
{
    public class OSCManagerPresenter : MonoBehaviour
    {
        [SerializeField]
        private OSCManager oscManager;

        [SerializeField]
        private OSCManagerView oscManagerView;

        private void Start()
        {
            // OSC Manager => OSC Manager View
            oscManager.OscInputToggle.Subscribe(value =>
            {
                // Since the view's change event is suppressed, setting the toggle here does not
                // loop back into the manager.
                oscManagerView.oscInputToggle.SetIsOnWithoutNotify(value);
            }).AddTo(this);

            oscManager.InputPort.Subscribe(value =>
            {
                oscManagerView.oscInputPortInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            oscManager.OscOutputToggle.Subscribe(value =>
            {
                oscManagerView.oscOutputToggle.SetIsOnWithoutNotify(value);
            }).AddTo(this);

            oscManager.IpAddress.Subscribe(value =>
            {
                if (value == "127.0.0.1")
                {
                    // Option 0 stands for the loopback address and option 1 for any other address;
                    // the text field shows the address in both cases.
                    oscManagerView.oscOutputIPAddressDropdown.value = 0;
                    oscManagerView.oscOutputIPAddressInputField.SetTextWithoutNotify(value);
                }
                else
                {
                    oscManagerView.oscOutputIPAddressDropdown.value = 1;
                    oscManagerView.oscOutputIPAddressInputField.SetTextWithoutNotify(value);
                }
            }).AddTo(this);

            oscManager.OutputPort.Subscribe(value =>
            {
                oscManagerView.oscOutputPortInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            // OSC Manager View => OSC Manager
            oscManagerView.oscInputToggle.OnValueChangedAsObservable().Subscribe(value =>
            {
                oscManager.OscInputToggle.Value = value;
            }).AddTo(this);

            oscManagerView.oscInputPortInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // Clearing the field leaves the last valid port in place.
                if (value == "") return;

                // Text that is not an integer, such as "20a", is ignored.
                if (!int.TryParse(value, out var port)) return;
                oscManager.InputPort.Value = port;
            }).AddTo(this);

            oscManagerView.oscOutputToggle.OnValueChangedAsObservable().Subscribe(value =>
            {
                oscManager.OscOutputToggle.Value = value;
            }).AddTo(this);

            oscManagerView.oscOutputIPAddressInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (value == "") return;

                // Any non-empty text is accepted, including a partly typed address, and each
                // keystroke updates the client address and saves the settings.
                oscManager.IpAddress.Value = value;
            }).AddTo(this);

            oscManagerView.oscOutputPortInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (value == "") return;

                if (!int.TryParse(value, out var port)) return;
                // Each valid edit sets the port immediately, so typing "3171" passes through 3, 31
                // and 317 first.
                oscManager.OutputPort.Value = port;
            }).AddTo(this);
        }
    }
}
