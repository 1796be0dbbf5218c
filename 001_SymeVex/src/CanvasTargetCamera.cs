/*
 * Switches the assigned canvas to Screen Space - Camera, rendered through the assigned camera, in
 * Awake.
 */
using UnityEngine;

public class CanvasTargetCamera : MonoBehaviour
{
    [SerializeField]
    Canvas _canvas;

    [SerializeField]
    Camera _camera;

    private void Awake()
    {
        _canvas.renderMode = RenderMode.ScreenSpaceCamera;
        _canvas.worldCamera = _camera;
    }
}
