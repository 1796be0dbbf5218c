/*
 * Builds the module palette: one button per module prefab or fx shader in ModuleDataBase, sorted
 * into category lists. It also wires a search field and a row of category toggles that decide
 * which buttons are visible. Clicking a button asks ModuleFactoryCommandHandler to create that
 * module with the entry's id. allButtons is the union of all category lists, and every filter
 * hides all of it before showing a subset.
 */
using System.Collections.Generic;
using SymeVex.Command;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class NodeListManager : MonoBehaviour
{
    #region SerializeField
    [SerializeField] private ModuleFactoryCommandHandler moduleFactoryCommandHandler;

    /// <summary>
    /// Read by fixed position in Start: index 0 shows allButtons, and 1 to 8 show the categories
    /// variable, operation, Math, ui, layer, texture, proFx and fxShader, so the list needs at
    /// least nine entries.
    /// </summary>
    [SerializeField] private List<Toggle> toggles = new List<Toggle>();

    [Header("Toggle")]
    [SerializeField] private ToggleGroup toggleGroup;
    [SerializeField] private TMP_InputField inputFieldTMP;

    [Header("ButtonPrefab")]
    [SerializeField] private Transform contentTrans;
    [SerializeField] private GameObject buttonPrefab;

    [Header("ModulePrefab")]
    [SerializeField] public List<GameObject> allButtons = new List<GameObject>();
    private List<GameObject> variableButtons = new List<GameObject>();
    private List<GameObject> operationButtons = new List<GameObject>();
    private List<GameObject> mathButtons = new List<GameObject>();
    private List<GameObject> uiButtons = new List<GameObject>();
    private List<GameObject> layerButtons = new List<GameObject>();
    private List<GameObject> textureButtons = new List<GameObject>();
    private List<GameObject> fxShaderButtons = new List<GameObject>();
    private List<GameObject> proFxButtons = new List<GameObject>();

    [SerializeField] private ModuleDataBase moduleDataBase;
    #endregion

    void Start()
    {
        // Prefab entries of any other type, fxShader included, get no button; fx shader buttons
        // come only from moduleShaders below.
        foreach (var data in moduleDataBase.modulePrefabs)
        {
            if (data.moduleDataType == ModuleDataType.variable)
            {
                GameObject buttonObj = CreateButton(data.prefab, data.id);
                variableButtons.Add(buttonObj);
            }
            if (data.moduleDataType == ModuleDataType.operation)
            {
                GameObject buttonObj = CreateButton(data.prefab, data.id);
                operationButtons.Add(buttonObj);
            }
            if (data.moduleDataType == ModuleDataType.Math)
            {
                GameObject buttonObj = CreateButton(data.prefab, data.id);
                mathButtons.Add(buttonObj);
            }
            if (data.moduleDataType == ModuleDataType.ui)
            {
                GameObject buttonObj = CreateButton(data.prefab, data.id);
                uiButtons.Add(buttonObj);
            }
            if (data.moduleDataType == ModuleDataType.layer)
            {
                GameObject buttonObj = CreateButton(data.prefab, data.id);
                layerButtons.Add(buttonObj);
            }
            if (data.moduleDataType == ModuleDataType.texture)
            {
                GameObject buttonObj = CreateButton(data.prefab, data.id);
                textureButtons.Add(buttonObj);
            }
            if (data.moduleDataType == ModuleDataType.proFx)
            {
                GameObject buttonObj = CreateButton(data.prefab, data.id);
                proFxButtons.Add(buttonObj);
            }

        }

        foreach (var data in moduleDataBase.moduleShaders)
        {
            if (data.moduleDataType == ModuleDataType.fxShader)
            {
                GameObject buttonObj = CreateFxShaderButon(data.shader, data.id);
                fxShaderButtons.Add(buttonObj);
            }
        }

        // Buttons were created in database order, but allButtons lists them by category, with fx
        // shaders last.
        allButtons.Clear();
        allButtons.AddRange(variableButtons);
        allButtons.AddRange(operationButtons);
        allButtons.AddRange(mathButtons);
        allButtons.AddRange(uiButtons);
        allButtons.AddRange(layerButtons);
        allButtons.AddRange(textureButtons);
        allButtons.AddRange(proFxButtons);
        allButtons.AddRange(fxShaderButtons);

        // Search runs over allButtons, so typing ignores the selected category toggle.
        inputFieldTMP.onValueChanged.AddListener((value) => SearchModule(value));

        foreach (var toggle in toggles)
        {
            toggle.group = toggleGroup;
        }

        // Each closure captures its own list, so switching a category on shows just that list's
        // buttons.
        toggles[0].onValueChanged.AddListener((value) => OnValueChanged(value, allButtons));
        toggles[1].onValueChanged.AddListener((value) => OnValueChanged(value, variableButtons));
        toggles[2].onValueChanged.AddListener((value) => OnValueChanged(value, operationButtons));
        toggles[3].onValueChanged.AddListener((value) => OnValueChanged(value, mathButtons));
        toggles[4].onValueChanged.AddListener((value) => OnValueChanged(value, uiButtons));
        toggles[5].onValueChanged.AddListener((value) => OnValueChanged(value, layerButtons));
        toggles[6].onValueChanged.AddListener((value) => OnValueChanged(value, textureButtons));
        toggles[7].onValueChanged.AddListener((value) => OnValueChanged(value, proFxButtons));
        toggles[8].onValueChanged.AddListener((value) => OnValueChanged(value, fxShaderButtons));

    }


    /// <summary>
    /// The button is instantiated under contentTrans and then moved to local zero. The click
    /// listener captures modulePrefab and id, so each button always creates the module it was built
    /// for.
    /// </summary>
    private GameObject CreateButton(GameObject modulePrefab, string id)
    {
        Vector3 initPos = Vector3.zero;
        GameObject buttonObj = Instantiate(buttonPrefab, initPos, new Quaternion(0, 0, 0, 0), contentTrans);
        buttonObj.transform.localPosition = Vector3.zero;

        Button button = buttonObj.GetComponent<Button>();

        button.onClick.AddListener(
            () =>
            {
                moduleFactoryCommandHandler.CreateModuleFromButton(modulePrefab, id);
            }
        );

        // The label drops every "Module" in the prefab name while the object keeps the full name,
        // so a prefab named FloatModule reads Float but search still matches against FloatModule.
        button.GetComponent<ButtonText>().Text.text = modulePrefab.name.Replace("Module", "");
        buttonObj.name = modulePrefab.name;

        return buttonObj;
    }


    /// <summary>
    /// Works like CreateButton but for a shader: the click creates an fx shader module, and both
    /// the label and the object name are the shader's name unchanged.
    /// </summary>
    private GameObject CreateFxShaderButon(Shader fxShader, string id)
    {
        Vector3 initPos = Vector3.zero;
        GameObject buttonObj = Instantiate(buttonPrefab, initPos, new Quaternion(0, 0, 0, 0), contentTrans);
        buttonObj.transform.localPosition = Vector3.zero;

        Button button = buttonObj.GetComponent<Button>();

        button.onClick.AddListener(
            () =>
            {
                moduleFactoryCommandHandler.CreateFxShaderModuleFromButton(fxShader, id);
            }
        );

        button.GetComponent<ButtonText>().Text.text = fxShader.name;
        buttonObj.name = fxShader.name;

        return buttonObj;
    }

    #region Function
    /// <summary>
    /// Shows buttons whose object name starts with text, ignoring case. An empty text matches every
    /// name, so clearing the field shows all buttons. For example, "flo" shows FloatModule but not
    /// NoiseFloat.
    /// </summary>
    private void SearchModule(string text)
    {
        DisableButtons(allButtons);

        int i = 0;
        foreach (var allButton in allButtons)
        {
            if (allButton.name.StartsWith(text, System.StringComparison.OrdinalIgnoreCase))
            {
                allButtons[i].SetActive(true);
            }
            i++;
        }
    }

    /// <summary>
    /// Turning a toggle on shows only its list; turning it off leaves every button hidden.
    /// </summary>
    private void OnValueChanged(bool value, List<GameObject> buttons)
    {
        DisableButtons(allButtons);
        if(value)
            EnableButtons(buttons);
        else
            DisableButtons(buttons);
    }

    private void EnableButtons(List<GameObject> buttons)
    {
        foreach (var obj in buttons)
        {
            obj.SetActive(true);
        }
    }

    private void DisableButtons(List<GameObject> buttons)
    {
        foreach (var obj in buttons)
        {
            obj.SetActive(false);
        }
    }
    #endregion
}
