/*
 * A UI Graphic that draws a mesh from serialized vertex and UV lists, with each vertex shifted by
 * offset and texture_ as its main texture. OnPopulateMesh adds the vertices, then one triangle for
 * each full group of three.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public class CanvasMesh : Graphic
{
    [SerializeField] private Texture texture_;
    [SerializeField] private List<Vector3> vertList = new List<Vector3>();
    [SerializeField] private List<Vector2> uvList = new List<Vector2>();
    [SerializeField] private Vector3 offset;

    public override Texture mainTexture => texture_;

    private void Update() 
    {
        if(Input.GetKeyDown(KeyCode.R))
        {

        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Every vertex gets opaque white here, so the Graphic's color field does not tint this
        // mesh.
        Color32 color32 = new Color32(255, 255, 255, 255);

        vh.Clear();

        int i = 0;
        foreach (Vector3 vertex in vertList)
        {
            Vector3 offsetVertexMatPos = new Vector3(vertex.x + offset.x, vertex.y + offset.y, vertex.z + offset.z);

            // uvList is read at the same index, so it needs at least as many entries as vertList.
            vh.AddVert(offsetVertexMatPos, color32, uvList[i]);
            i ++;
        }

        // The division is done on integers before the result becomes a float: 7 vertices give
        // count 2 and reminder 1.
        float count = vertList.Count / 3;
        float reminder =  vertList.Count % 3;

        int firstVertex = 0;
        //描画用のループ
        for (int j = 0; j< count;j++)
        {
            // Triangles start at each step of 3 vertices, so they are separate: (0,1,2),
            // (3,4,5), and so on.
            vh.AddTriangle(0 + firstVertex, 1 + firstVertex , 2 + firstVertex);
            firstVertex += 3;
        }
        for (int k = 0; k< reminder;k++)
        {
            // This check keeps every index below the vertex count: with 7 vertices firstVertex is
            // 6 here, 8 is not below 7, and the leftover vertex forms no triangle.
            if (2 + firstVertex < vertList.Count)
                vh.AddTriangle(0 + firstVertex, 1 + firstVertex , 2 + firstVertex);
            firstVertex ++;
        }
    }
}
