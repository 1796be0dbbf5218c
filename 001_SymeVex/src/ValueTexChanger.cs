using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ValueTexChanger : MonoBehaviour
{
    [SerializeField] private Slider slider;
    private TMP_Text text;

    // Start is called before the first frame update
    void Start()
    {
        text = gameObject.GetComponent<TMP_Text>();
    }

    // Update is called once per frame
    void Update()
    {
        // Shows the slider value to two decimals with midpoints rounded up in size, for example
        // 0.125 shows as 0.13 and -0.125 as -0.13.
        text.text = Math.Round(slider.value,2,MidpointRounding.AwayFromZero).ToString();
    }
}
