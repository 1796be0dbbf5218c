using RendaRo;
using RendaRo.ContextMenu;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class that gives functionality to a button UI that adds a copy of the selected Block to the Canvas.
/// 
/// Clase que le da funcionalidad a un boton de la UI que agrega una copia del Block seleccionado al Canvas.
/// </summary>
public class UIC3_ButtonDuplicateBlock : UnityEngine.MonoBehaviour, I_UIC3_ContextItem
{

    private UIC3_Manager _uicManager;
    private Button _button;

    public string ID => "button";

    public Color ObjectColor
    {
        get;set;
    }

    public int Priority => -10;


    private void Awake()
    {
        // A UIC3_Manager must be among the parents. Awake runs before OnEnable, so _button is set
        // when the listener is added.
        _uicManager = GetComponentInParent<UIC3_Manager>();
        _button = GetComponent<Button>();
    }

    /// <summary>
    /// Function that instantiates a copy of the Block selected.
    /// 
    /// Función que instancia una copia del Block seleccionado.
    /// </summary>
    public void Action()
    {
        for (int i = _uicManager.selectedUIObjectsList.Count - 1; i >= 0; i--)
        {
            // Selected items that are not nodes are skipped. Each copy is placed 15 right and 15
            // down from its source.
            UIC3_Node n = _uicManager.selectedUIObjectsList[i] as UIC3_Node;
            if (n)
            {
                _uicManager.InstantiateNodeAtPosition(n, n.transform.position + new Vector3(15, -15));
            }
        }
    }
    /// <summary>
    /// Function that hides or shows the button UI depending on what is selected, if it is a Block, shows the UI, if not it hides it.
    /// 
    /// Función que oculta o muestra el boton UI dependiendo de que es lo que esta seleccionado, si es un Block, muestra el UI, si no lo oculta.
    /// </summary>
    public void OnChangeSelection()
    {
        int i = 0;
        // The button is shown when at least one selected item is a node.
        for (int j = _uicManager.selectedUIObjectsList.Count - 1; j >= 0; j--)
        {
            if (_uicManager.selectedUIObjectsList[j] as UIC3_Node)
            {
                i++;
            }
        }
        gameObject.SetActive(i > 0);
    }

    private void OnEnable()
    {
        // Hiding the button in OnChangeSelection fires OnDisable, which clears this listener, so
        // re-enabling never adds Action twice.
        _button.onClick.AddListener(Action);
    }
    private void OnDisable()
    {
        _button.onClick.RemoveAllListeners();
    }

    public void Remove()
    {
        Destroy(gameObject);
    }
}
