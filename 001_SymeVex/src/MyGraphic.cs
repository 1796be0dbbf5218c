/*
 * Draws a single UI triangle in place of the default quad. The mesh is rebuilt with three
 * vertices, each tinted with the graphic's color.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public class MyGraphic : Graphic
{
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Clear drops the base quad, so indices 0, 1 and 2 below match the order of the AddVert
        // calls.
        vh.Clear();

        // Local positions form a right triangle with its corner at the origin and legs of 100
        // units.
        Vector2 pos0 = new Vector2(0, 0);
        Vector2 pos1 = new Vector2(100, 0);
        Vector2 pos2 = new Vector2(0, 100);

        AddVert(vh, pos0);
        AddVert(vh, pos1);
        AddVert(vh, pos2);

        vh.AddTriangle(0, 1, 2);
    }

    private void AddVert(VertexHelper vh, Vector2 pos)
    {
        UIVertex vert = UIVertex.simpleVert;
        vert.position = pos;
        vert.color = color;
        vh.AddVert(vert);
    }
}
