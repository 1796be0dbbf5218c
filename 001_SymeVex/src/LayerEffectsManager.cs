/*
 * Runs a layer's image through an ordered chain of effect steps, ping-ponging between two scratch
 * render textures. It keeps a copy of each output as a back buffer that shaders can sample on the
 * next frame. Init builds all textures once at the global resolution and publishes the back
 * buffers under per-instance and shared shader names. Process, called from OnRenderImage or
 * directly, rebinds the shared names, shifts the back buffers, runs the chain and saves the
 * result. FxSteps is set from outside and read only by Process.
 */
using System.Collections.Generic;
using UnityEngine;

using SymeVex.UIToolkit;

public class LayerEffectsManager : MonoBehaviour
{
    [SerializeField]
    private Material normalUIMaterial;
    public bool forceDisable;

    List<IFxChainStep> fxSteps = new();
    public List<IFxChainStep> FxSteps { private get { return fxSteps; } set { fxSteps = value; } }

    private int x_width;
    private int y_height;

    [SerializeField] private RenderTexture evenTmp;
    [SerializeField] private RenderTexture oddTmp;
    [SerializeField] private RenderTexture resultTmp;

    [Header("Global Buffers")]
    [SerializeField] private RenderTexture globalBackBuffer;
    [SerializeField] private RenderTexture globalBackBuffer2;

    private static readonly int GlobalBackBufferId = Shader.PropertyToID("_GlobalBackBuffer");
    private static readonly int GlobalBackBuffer2Id = Shader.PropertyToID("_GlobalBackBuffer2");
    /// <summary>
    /// A static counter shared by every instance, so the first manager to initialise gets suffix 0,
    /// the next gets 1, and so on.
    /// </summary>
    private static int bufferCounter = 0;
    private int myBufferId;

    private int count;
    private bool initialized;

    private void Start()
    {
        Init();
    }
    private void Init()
    {
        // The guard lets Process call Init before Start has run, while setup still happens only
        // once per instance.
        if (initialized)
        {
            return;
        }
        initialized = true;

        normalUIMaterial = new Material(Shader.Find("UI/Default"));

        x_width = GlobalSettings.Instance.Global_x_width;
        y_height = GlobalSettings.Instance.Global_y_height;

        evenTmp = new(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        evenTmp.wrapMode = TextureWrapMode.Repeat;
        evenTmp.Create();

        oddTmp = new(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        oddTmp.wrapMode = TextureWrapMode.Repeat;
        oddTmp.Create();

        resultTmp = new(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        resultTmp.wrapMode = TextureWrapMode.Repeat;
        resultTmp.Create();

        globalBackBuffer = new(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        globalBackBuffer.wrapMode = TextureWrapMode.Repeat;
        globalBackBuffer.name = "GlobalBackBuffer_" + gameObject.name;
        globalBackBuffer.Create();

        globalBackBuffer2 = new(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        globalBackBuffer2.wrapMode = TextureWrapMode.Repeat;
        globalBackBuffer2.name = "GlobalBackBuffer2_" + gameObject.name;
        globalBackBuffer2.Create();

        myBufferId = bufferCounter++;
        // These are per-instance names, for example _GlobalBackBuffer_0 and _GlobalBackBuffer2_0
        // for the first manager.
        Shader.SetGlobalTexture(string.Format("_GlobalBackBuffer_{0}", myBufferId), globalBackBuffer);
        Shader.SetGlobalTexture(string.Format("_GlobalBackBuffer2_{0}", myBufferId), globalBackBuffer2);
        BindLegacyGlobalBackBuffers(globalBackBuffer, globalBackBuffer2);
    }

    /// <summary>
    /// The unsuffixed names are shared by all managers, and each Process rebinds them, so they
    /// point at the buffers of whichever manager ran last.
    /// </summary>
    internal static void BindLegacyGlobalBackBuffers(Texture backBuffer, Texture backBuffer2)
    {
        Shader.SetGlobalTexture(GlobalBackBufferId, backBuffer);
        Shader.SetGlobalTexture(GlobalBackBuffer2Id, backBuffer2);
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        Process(source, destination);
    }

    public void Process(RenderTexture source, RenderTexture destination)
    {
        Init();

        if (forceDisable)
        {
            // Bypass copies the input straight through and leaves both back buffers untouched.
            Graphics.Blit(source, destination);

            return;
        }

        // Copy previous render into back buffer before running the chain.
        BindLegacyGlobalBackBuffers(globalBackBuffer, globalBackBuffer2);
        // globalBackBuffer still holds the previous output here, so during the chain both back
        // buffers show the last frame. After the final copy, the first holds this frame and the
        // second holds the one before.
        Graphics.Blit(globalBackBuffer, globalBackBuffer2);

        count = fxSteps.Count;
        if (count == 0)
        {
            Graphics.Blit(source, destination);
            Graphics.Blit(destination, globalBackBuffer);
            return;
        }

        // Steps alternate between evenTmp and oddTmp, and resultTmp tracks the last one written.
        // With four steps: step 0 goes from source to even, step 1 from even to odd, step 2 from
        // odd to even, and step 3 from even to destination. A single step goes from source
        // straight to destination.
        for (int i = 0; i < count; i++)
        {
            if (i == 0)
            {
                if (count == 1)
                {
                    fxSteps[i].Blit(source, destination);
                    break;
                }
                fxSteps[i].Blit(source, evenTmp);
                resultTmp = evenTmp;
            }
            else if (i == count - 1)
            {
                fxSteps[i].Blit(resultTmp, destination);
            }
            else
            {
                if (i % 2 == 0)
                {
                    fxSteps[i].Blit(oddTmp, evenTmp);
                    resultTmp = evenTmp;
                }
                else if (i % 2 != 0)
                {
                    fxSteps[i].Blit(evenTmp, oddTmp);
                    resultTmp = oddTmp;
                }
            }
        }

        // Saves the chain's output as the next frame's back buffer.
        Graphics.Blit(destination, globalBackBuffer);
    }



    private void OnDestroy()
    {
        if (globalBackBuffer != null)
        {
            globalBackBuffer.Release();
        }

        if (globalBackBuffer2 != null)
        {
            globalBackBuffer2.Release();
        }

        if (evenTmp != null)
        {
            evenTmp.Release();
        }

        if (oddTmp != null)
        {
            oddTmp.Release();
        }

        if (resultTmp != null)
        {
            resultTmp.Release();
        }

        Destroy(normalUIMaterial);
    }
}
