/*
 * Gives a module its own off-screen UI canvas. On Awake the canvas object is moved under a shared
 * pool object, and a render texture is sized from the global settings. The camera then renders the
 * canvas into that texture, which other code reads through RenderTexture. OnDestroy releases both
 * the texture and the canvas object.
 */
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class CustomCanvasManager : MonoBehaviour
    {
        [SerializeField] private int local_x_width;
        [SerializeField] private int local_y_height;
        [SerializeField] private Canvas canvas;
        [SerializeField] private RectTransform canvasRect;
        [SerializeField] private Camera camera;
        [SerializeField] private GameObject customCanvasObj;
        [SerializeField] public Transform rawImageparent;
        //ランタイム実行後inspector見たくないから
        [Header("ランタイム")]
        [SerializeField] private RenderTexture renderTexture;
        public RenderTexture RenderTexture { get => renderTexture; private set => renderTexture = value; }
        [SerializeField] private Transform customCanvasPoolObj;

        private void Awake()
        {
            customCanvasPoolObj = GameObject.Find("CustomCanvasPool").transform;
            // Passing false keeps the canvas object's local position, rotation and scale, rather
            // than its world pose, when it moves under the pool.
            customCanvasObj.transform.SetParent(customCanvasPoolObj, false);
            local_x_width = GlobalSettings.Instance.Global_x_width;
            local_y_height = GlobalSettings.Instance.Global_y_height;
            // Depth 0 creates the texture without a depth buffer. The canvas rect is later given
            // the same size, so one canvas unit maps to one texture pixel.
            renderTexture = new RenderTexture(local_x_width, local_y_height, 0, RenderTextureFormat.ARGB32);
            renderTexture.Create();
            camera.targetTexture = renderTexture;
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvasRect.sizeDelta = new Vector2(local_x_width, local_y_height);
            canvas.worldCamera = camera;
        }
        private void OnDestroy()
        {
            Destroy(renderTexture);
            Destroy(customCanvasObj);
        }
    }
}
