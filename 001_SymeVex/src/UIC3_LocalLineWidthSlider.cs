using RendaRo.ContextMenu;
using RendaRo;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class that makes a slider go up or down depending on which Width the selected Wire has, so the width of the Wires can be changed.
/// 
/// Clase que hace que un slider suba o baje dependiendo del ancho que tenga el Wire seleccionado, asi se puede cambiar el ancho de los Wires.
/// </summary>
public class UIC3_LocalLineWidthSlider : MonoBehaviour, I_UIC3_ContextItem
{
    private UIC3_Manager _uicManager;
    private Slider _slider;
    private List<UIC3_Connection> _connList = new List<UIC3_Connection>();

    public string ID => "input";

    public Color ObjectColor
    {
        get;set;
    }

    public int Priority => -10;

    public void Action()
    {

    }
    /// <summary>
    /// Function that hides or shows the UI depending on what is selected, if it is a Wire, shows the UI, if not it hides it.
    /// 
    /// Función que oculta o muestra el UI dependiendo de que es lo que esta seleccionado, si es un Wire, muestra el UI, si no lo oculta.
    /// </summary>
    public void OnChangeSelection()
    {
        // The list is rebuilt from the current selection each time, so SetWidth only touches wires
        // that are still selected.
        _connList.Clear();
        bool w = false;
        foreach (I_UIC3_Selectable obj in _uicManager.selectedUIObjectsList)
        {
            if (obj is UIC3_Connection conn)
            {
                _connList.Add(conn);
                w = true;
            }
        }
        // Shown when any wire is selected. Enabling attaches SetWidth first, so the value set
        // below can fire it and write that width back to the wire.
        gameObject.SetActive(w);
        // With several wires selected, the slider keeps its last value instead of showing one of
        // them.
        if (_connList.Count == 1)
        {
            _slider.value = _connList[0].line.width;
        }
    }

    private void Awake()
    {
        // A UIC3_Manager must be among the parents and a Slider among the children.
        _uicManager = GetComponentInParent<UIC3_Manager>();
        _slider = GetComponentInChildren<Slider>();
    }
    /// <summary>
    /// Function thar changes the Width value of all the selected Wires depending on the value of the slider.
    /// 
    /// Función que cambia el valor del Width de todos los Wires seleccionados dependiendo del valor del slider.
    /// </summary>
    private void SetWidth(float arg0)
    {
        foreach (UIC3_Connection conn in _connList)
        {
            // The slider value is cut to a whole number, so 3.7 gives width 3. arg0 is not used.
            conn.line.width = (int)_slider.value;
        }
    }

    private void OnEnable()
    {
        _slider.onValueChanged.AddListener(SetWidth);
    }

    private void OnDisable()
    {
        // Clearing the listeners on disable keeps SetWidth from being added twice when the item is
        // shown again.
        _slider.onValueChanged.RemoveAllListeners();
    }

    public void Remove()
    {
        Destroy(gameObject);
    }
}
