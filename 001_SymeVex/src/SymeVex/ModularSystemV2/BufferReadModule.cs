/*
 * Reads one frame of a connected FrameBuffer into an owned RenderTexture on each Update, at a
 * normalized position from 0 to 1. The position port and the reactive property are kept in sync
 * both ways, with clamping applied where a value enters from the port, loaded data or MIDI. The
 * texture is recreated when the buffer's size changes and published on the output port, and it is
 * cleared to black when a read fails or the buffer disconnects.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
  /// <summary>
  /// FrameBuffer上の位置を選び、そのフレームを出力テクスチャへ読み出す。
  /// </summary>
  [NodeCategory("Record", "Buffer Read", "Reads a frame from any point in a buffer", 1, "BufferRead", false, null)]
  public class BufferReadModule : Module
  {
    [SerializeField] private BufferReadModuleData data;
    public RenderTexture OutputTexture => outputTexture;

    [InputPort("Buffer", "Buffer", 0)] public FrameBufferInput buffer = new FrameBufferInput();
    [InputPort("Position", "Position", 1)] public FloatInput position = new FloatInput(true);

    [OutputPort("Out", "Out", 0)] public RenderTextureOutput output = new RenderTextureOutput();

    public readonly ReactiveProperty<float> currentPosition = new ReactiveProperty<float>();

    private RenderTexture outputTexture;

    protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
    {
      data = new BufferReadModuleData
      {
        moduleType = ModuleType.Normal,
        moduleID = id
      };
      return data;
    }

    protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
    {
      if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BufferReadModuleData loaded)) return false;

      data = loaded;
      // Saved positions outside 0..1 are clamped before they reach the property and the port.
      currentPosition.Value = Mathf.Clamp01(data.readPosition);
      position.Value = currentPosition.Value;
      moduleData = data;
      return true;
    }

    protected override void SetupEvent()
    {
      position.OnFloatChanged.Subscribe(v =>
      {
        float clamped = Mathf.Clamp01(v);
        currentPosition.Value = clamped;
        // An out-of-range value is written back as the clamped one so the port shows what is used;
        // the second event then matches and stops.
        if (!Mathf.Approximately(clamped, v)) position.Value = clamped;
      }).AddTo(this);

      currentPosition.Subscribe(v =>
      {
        if (!Mathf.Approximately(position.Value, v)) position.Value = v;
      }).AddTo(this);

      buffer.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
    }

    private void Update()
    {
      var source = buffer.Value;
      // Without a buffer the last output texture is left as it was.
      if (source == null) return;

      EnsureOutput(source.Width, source.Height);

      // Conversion of the normalized position to a frame is left to FrameBuffer.TryRead; a failed
      // read blanks the output.
      if (!source.TryRead(currentPosition.Value, outputTexture))
        ClearOutput();
    }

    private void EnsureOutput(int width, int height)
    {
      // Recreated only on size change, so downstream nodes keep the same texture object while the
      // size holds.
      if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;

      ReleaseOutput();
      outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
      {
        filterMode = FilterMode.Bilinear,
        wrapMode = TextureWrapMode.Clamp
      };
      outputTexture.Create();
      ClearOutput();
      output.OnNext(outputTexture);
    }

    private void ClearOutput()
    {
      if (outputTexture == null) return;
      var previous = RenderTexture.active;
      RenderTexture.active = outputTexture;
      GL.Clear(true, true, Color.black);
      RenderTexture.active = previous;
    }

    private void ReleaseOutput()
    {
      if (outputTexture == null) return;
      outputTexture.Release();
      UnityEngine.Object.Destroy(outputTexture);
      outputTexture = null;
    }

    public override void InitCustomUI()
    {
      var slider = ModuleUIHelper.CreateSlider(currentPosition, this, 0f, 1f);
      slider.label = "Position";
      slider.showInputField = true;
      // MIDI values are clamped the same way as port input.
      RegisterMidiControl("position", v => currentPosition.Value = Mathf.Clamp01(v), slider);
      GeneratedNode.AddContent(slider);
    }

    protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
    {
      data = (BufferReadModuleData)md;
      // The current position is stored into the supplied data object for saving.
      data.readPosition = currentPosition.Value;
      return data;
    }

    [Serializable]
    public class BufferReadModuleData : PolymorphicModuleData
    {
      public float readPosition;
    }

    protected override void OnModuleDestroy()
    {
      // The texture is released before the ports are disposed.
      ReleaseOutput();
      buffer.Dispose();
      position.Dispose();
    }
  }
}
