/*
 * Shows the slider value rounded to two decimals, with halves rounded away from zero: 0.125 shows
 * 0.13.
 */
using System;
using UnityEngine;
using TMPro;

public class SliderTexController : MonoBehaviour
{
    [SerializeField] TMP_Text text;

    public void UpdateText(float value)
	{
        float x = (float)Math.Round((float)value, 2, MidpointRounding.AwayFromZero); ;
        text.text = x.ToString();
    }
}
