/*
 * A camera image effect for trying out shaders. The Down and Up arrow keys step through the
 * shaders list, and a new Material is built whenever the shader changes. OnRenderImage draws the
 * camera image through that material, and OnGUI shows the current shader's name.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShaderDebugCameraFx : MonoBehaviour
{
    private Shader oldShader;
    [SerializeField] private Shader shader;
    [SerializeField] private List<Shader> shaders = new List<Shader>();

    [SerializeField]private Material mat;

    /// <summary>
    /// Starts at 0, but the first material uses the serialized shader field, so the first Down
    /// press selects shaders[1].
    /// </summary>
    int index;

    private Vector2 scrollPosition = Vector2.zero;

    void Start()
    {
        mat = new Material(shader);
    }

    void Update()
    {
        if(Input.GetKeyDown(KeyCode.DownArrow))
        {
            index ++;
            shader = shaders[index];
        }
        if(Input.GetKeyDown(KeyCode.UpArrow))
        {
            index --;
            shader = shaders[index];
        }
        // Compared with last frame's shader, so a material is built only in the frame the shader
        // changes; because oldShader starts null, one is also built in the first Update.
        if(oldShader != shader)
        {
            mat = new Material(shader);
            Debug.Log(shader.name);
        }

        oldShader = shader;
    }

    void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
       // Draws src through the material into dest.
       Graphics.Blit(src, dest, mat);
    }

    void OnGUI()
    {
        GUI.Label(new Rect(10, 10, 200, 20), shader.name);
    }
}
