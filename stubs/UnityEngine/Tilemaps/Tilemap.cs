// Stand-in for Unity's Tilemaps module: a grid of square cells of cellSize, placed at the GameObject.
namespace UnityEngine.Tilemaps
{
    public class Tilemap : Behaviour
    {
        public Vector3 cellSize = Vector3.one;

        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            var local = transform.InverseTransformPoint(worldPosition);
            return new Vector3Int(Mathf.FloorToInt(local.x / cellSize.x), Mathf.FloorToInt(local.y / cellSize.y), Mathf.FloorToInt(local.z / cellSize.z));
        }
    }
}
