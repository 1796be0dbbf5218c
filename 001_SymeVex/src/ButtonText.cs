/*
 * Gives other scripts read-only access to a TextMeshPro label assigned in the Inspector.
 */
using UnityEngine;
using TMPro;

public class ButtonText : MonoBehaviour
{
	[SerializeField] TMP_Text text;

	public TMP_Text Text => text;
}
