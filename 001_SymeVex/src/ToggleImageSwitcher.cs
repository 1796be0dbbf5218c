/*
 * Hides the background image while the toggle is on and shows it when the toggle is off.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToggleImageSwitcher : MonoBehaviour
{
	[SerializeField] Image backgroundImage;

	public void SwitchToggleImage(bool b)
	{
		if (b)
		{
			backgroundImage.enabled = false;
		}
		else
		{
			backgroundImage.enabled = true;
		}
	}
}
