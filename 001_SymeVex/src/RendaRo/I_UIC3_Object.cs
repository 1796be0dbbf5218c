using UnityEngine;

namespace RendaRo
{
    /// <summary>
    /// Anything the node canvas knows about: nodes, connection points, connections and context
    /// items. Priority decides which object gets the pointer when several lie under it.
    /// </summary>
    public interface I_UIC3_Object
    {
        string ID { get; }
        Color ObjectColor { get; set; }
        int Priority { get; }
        void Remove();
    }

    /// <summary>
    /// Objects that can sit in UIC3_Manager.selectedUIObjectsList (nodes and connections).
    /// </summary>
    public interface I_UIC3_Selectable : I_UIC3_Object
    {
        bool IsSelect { get; set; }
    }
}
