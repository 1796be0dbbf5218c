/*
 * Logs every frame the tilemap cell under the mouse. It casts a physics ray from the main camera
 * and converts the hit point with the tilemap.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

class GridImageTest : MonoBehaviour
{
    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private Canvas canvas;
    [SerializeField] private Tilemap tilemap;
    private void Update()
    {
        Debug.Log(GetGridPointer());
    }
    public Vector3Int GetGridPointer()
    {
        if (Camera.main == null)
        {
            // With no main camera this returns (0,0,0), the same value as the origin cell.
            return default;
        }
        
        // Physics.Raycast hits only 3D colliders; whatever collider lies under the cursor supplies
        // the point converted below.
        if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
        {
            return tilemap.WorldToCell(hit.point);
        }
        return default;
    }
}
