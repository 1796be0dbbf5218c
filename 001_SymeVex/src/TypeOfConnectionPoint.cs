/*
 * Describes which value types a node connection point accepts and shows them in a hover tooltip.
 * The inspector flags are exposed read-only, and Start writes one line per set flag into textTMP.
 * Hovering shows imageObj after a short delay.
 */
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class TypeOfConnectionPoint : MonoBehaviour, IPointerEnterHandler , IPointerExitHandler
{
    [SerializeField] private bool triggerType;
    public bool TriggerType{ get { return triggerType; }}

    [SerializeField] private bool floatType;
    public bool FloatType{ get { return floatType; }}

    [SerializeField] private bool intType;
    public bool IntType{ get { return intType; }}

    [SerializeField] private bool boolType;
    public bool BoolType{ get { return boolType; }}

    [SerializeField] private bool colorType;
    public bool ColorType{ get { return colorType; }}

    [SerializeField] private bool vector4Type;
    public bool Vector4Type{ get { return vector4Type; }}    

    [SerializeField] private bool materialListType;
    public bool MaterialListType{ get { return materialListType; }}  

    [SerializeField] private bool renderTextureType;
    public bool RenderTextureType{ get { return renderTextureType; }}  


    [Header("UI")]
    [SerializeField] private GameObject imageObj;
    [SerializeField] private TMP_Text textTMP;

    private bool isOn = false;
    void Start()
    {
        // Lines appear in this fixed order; with floatType and colorType set, the text is
        // "Float\nColor\n". The material list flag is labelled FxShader and the render texture
        // flag Texture.
        textTMP.text = "";

        if(triggerType)
        {
            textTMP.text += "Trigger\n";
        }
        if(floatType)
        {
            textTMP.text += "Float\n";
        }
        if(IntType)
        {
            textTMP.text += "Int\n";
        }
        if(BoolType)
        {
            textTMP.text += "Bool\n";
        }
        if(ColorType)
        {
            textTMP.text += "Color\n";
        }
        if(Vector4Type)
        {
            textTMP.text += "Vector4\n";
        }
        if(materialListType)
        {
            textTMP.text += "FxShader\n";
        }
        if(renderTextureType)
        {
            textTMP.text += "Texture\n";
        }
    }

    public async void OnPointerEnter(PointerEventData eventData)
    {
        isOn = true;
        // Waits 100 ms and shows the tooltip only if the pointer has not left in the meantime, so
        // a quick pass over the point shows nothing.
        await UniTask.Delay(100);
        if(isOn)
            imageObj.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isOn = false;
        // Hides at once, even if the delayed show has not run yet.
        imageObj.SetActive(false);
    }
}
