/*
 * Sets a Toggle's isOn while an empty event stands in, so existing listeners are not called.
 */
using UnityEngine.UI;

public static class ToggleExt
{
    public static void SetIsOnWithoutCallback(this Toggle self, bool isOn)
    {
        var origin = self.onValueChanged;
        self.onValueChanged = new Toggle.ToggleEvent();
        self.isOn = isOn;
        self.onValueChanged = origin;
    }
}
