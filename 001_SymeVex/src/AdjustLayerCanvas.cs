/*
 * Binds eleven float and two int reactive values to thirteen TMP input fields and applies them to
 * every RawImage child of parentObj. Start calls a Set overload for each pair. When a value
 * changes, SetAdjust runs again and the value is written back into its field. When a field is
 * edited, its text is parsed into the value. SetAdjust gives every child the same position,
 * rotation and scale, and sets the shared RectMask2D padding and softness.
 */
using System.Collections.Generic;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

public class AdjustLayerCanvas : MonoBehaviour
{

    [SerializeField]
    GameObject parentObj;

    [SerializeField]
    List<RawImage> rawImageList = new List<RawImage>();

    [SerializeField]
    RectMask2D rectMask2D;

    [SerializeField]
    public ReactiveProperty<float> xPos;

    [SerializeField]
    public ReactiveProperty<float> yPos;

    [SerializeField]
    public ReactiveProperty<float> xRot;

    [SerializeField]
    public ReactiveProperty<float> yRot;

    [SerializeField]
    public ReactiveProperty<float> zRot;

    [SerializeField]
    public ReactiveProperty<float> xScale;
    

    [SerializeField]
    public ReactiveProperty<float> yScale;
   

    [SerializeField]
    public ReactiveProperty<float> left;


    [SerializeField]
    public ReactiveProperty<float> right;

    [SerializeField]
    public ReactiveProperty<float> top;

    [SerializeField]
    public ReactiveProperty<float> bottom;

    [SerializeField]
    public ReactiveProperty<int> x_Softness;


    [SerializeField]
    public ReactiveProperty<int> y_Softness;

    [SerializeField]
    TMP_InputField xPosInputField;

    [SerializeField]
    TMP_InputField yPosInputField;

    [SerializeField]
    TMP_InputField xRotInputField;

    [SerializeField]
    TMP_InputField yRotInputField;

    [SerializeField]
    TMP_InputField zRotInputField;

    [SerializeField]
    TMP_InputField xScaleInputField;

    [SerializeField]
    TMP_InputField yScaleInputField;

    [SerializeField]
    TMP_InputField leftInputField;

    [SerializeField]
    TMP_InputField rightInputField;

    [SerializeField]
    TMP_InputField topInputField;

    [SerializeField]
    TMP_InputField bottomInputField;

    [SerializeField]
    TMP_InputField x_SoftInputField;

    [SerializeField]
    TMP_InputField y_SoftInputField;

    /// <summary>
    /// UniRx sends a ReactiveProperty's current value on subscribe, so each Set call also runs
    /// SetAdjust once and fills its field; values assigned before Start take effect here.
    /// </summary>
    private void Start()
    {
        Set(xPos, xPosInputField);
        Set(yPos, yPosInputField);
        Set(xRot, xRotInputField);
        Set(yRot, yRotInputField);
        Set(zRot, zRotInputField);
        Set(xScale, xScaleInputField);
        Set(yScale, yScaleInputField);
        Set(left, leftInputField);
        Set(right, rightInputField);
        Set(top, topInputField);
        Set(bottom, bottomInputField);
        Set(x_Softness, x_SoftInputField);
        Set(y_Softness, y_SoftInputField);
        
    }

    void Set(ReactiveProperty<float> rf,TMP_InputField inputField)
    {
        // SetTextWithoutNotify stops this write from raising onValueChanged and feeding the text
        // back into rf; AddTo(this) ends both subscriptions when this GameObject is destroyed.
        rf.Subscribe(value => {

            SetAdjust();
            inputField.SetTextWithoutNotify(value.ToString());
        }).AddTo(this);

        inputField.onValueChanged.AsObservable().Subscribe(value =>
        {
            // Text that fails to parse in the current culture, such as an empty field or a lone
            // "-", becomes 0.
            float number = 0;
            if (float.TryParse(value, out var x))
            {
                number = x;
            }
            else
            {
                number = 0;
            }

            rf.Value = number;

        }).AddTo(this);

    }

    /// <summary>
    /// Same wiring for the two softness values; text like "2.5" fails int parsing and becomes 0.
    /// </summary>
    void Set(ReactiveProperty<int> ri,TMP_InputField inputField)
    {
        ri.Subscribe(value =>
        {
            SetAdjust();
            inputField.SetTextWithoutNotify(value.ToString());

        }).AddTo(this);

        inputField.onValueChanged.AsObservable().Subscribe(value =>
        {
            int number = 0;
            if (int.TryParse(value, out var x))
            {
                number = x;
            }
            else
            {
                number = 0;
            }

            ri.Value = number;
        }).AddTo(this);
    }

    public void SetAdjust()
    {
        rawImageList.Clear();
        foreach (Transform t in parentObj.transform)
        {
            rawImageList.Add(t.gameObject.GetComponent<RawImage>());

        }

        foreach (var r in rawImageList)
        {
            RectTransform rectTransform = r.GetComponent<RectTransform>();
            rectTransform.localPosition = new Vector3(xPos.Value,yPos.Value,0);
            rectTransform.localRotation = Quaternion.Euler(xRot.Value, yRot.Value, zRot.Value);
            rectTransform.localScale = new Vector3(xScale.Value, yScale.Value, 0);
            // Padding is left, bottom, right, top; these mask values do not depend on r, so with
            // no children under parentObj they are not updated.
            rectMask2D.padding = new Vector4(left.Value, bottom.Value, right.Value, top.Value);
            rectMask2D.softness = new Vector2Int(x_Softness.Value, y_Softness.Value);
        }

    }

}
