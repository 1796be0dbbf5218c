/*
 * Renders a new image from a FrameBuffer's texture array through the SRBufferSample shader,
 * passing a flow field texture, a time map and two scalar controls. Time depth (0..1) and flow
 * scale (−2..2) are mirrored between ports, reactive properties, sliders, MIDI and saved data,
 * clamped wherever a value enters. On each Update the array, slice count, capacity and oldest
 * slice index go to the material, which is blitted into an owned RenderTexture. When the buffer
 * exposes no texture array, a warning label is shown and the output is cleared. The shader is
 * loaded in SetupEvent; if it is missing, Update does nothing.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
  //flow fieldでUVを押し流しつつ、time mapの輝度に応じて過去のフレームを引く効果。
  [NodeCategory("Record", "Buffer Sample", "Samples a buffer across space and time: a flow field shifts UV, map luminance rewinds", 11, "BufferSample", false, null)]
  public class BufferSampleModule : Module
  {
    [SerializeField] private BufferSampleModuleData data;

    [InputPort("Buffer", "Buffer", 0)] public FrameBufferInput buffer = new FrameBufferInput();
    [InputPort("Flow", "Flow", 1)] public FlowFieldInput flow = new FlowFieldInput();
    [InputPort("Time Map", "TimeMap", 2)] public RenderTextureInput timeMap = new RenderTextureInput();
    [InputPort("Time Depth", "TimeDepth", 3)] public FloatInput timeDepthInput = new FloatInput(true);
    [InputPort("Flow Scale", "FlowScale", 4)] public FloatInput flowScaleInput = new FloatInput(true);

    [OutputPort("Out", "Out", 0)] public RenderTextureOutput output = new RenderTextureOutput();
    public RenderTexture OutputTexture => outputTexture;

    //0=今 ... 1=最も古いsliceまで落とす
    public readonly ReactiveProperty<float> currentTimeDepth = new ReactiveProperty<float>(1f);
    /// <summary>
    /// Flow scale is kept within FlowScaleMin..FlowScaleMax by every entry path.
    /// </summary>
    public readonly ReactiveProperty<float> currentFlowScale = new ReactiveProperty<float>(1f);

    /// <summary>
    /// Created in SetupEvent only when the shader loads, and destroyed in OnModuleDestroy.
    /// </summary>
    private Material material;
    private RenderTexture outputTexture;

    private const float FlowScaleMin = -2f;
    private const float FlowScaleMax = 2f;

    protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
    {
      data = new BufferSampleModuleData
      {
        moduleType = ModuleType.Normal,
        moduleID = id
      };
      Apply(data);
      return data;
    }

    protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
    {
      if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BufferSampleModuleData loaded)) return false;

      data = loaded;
      Apply(data);
      moduleData = data;
      return true;
    }

    private void Apply(BufferSampleModuleData value)
    {
      // Loaded values are clamped to the same ranges as live input before they reach the ports.
      currentTimeDepth.Value = Mathf.Clamp01(value.timeDepth);
      currentFlowScale.Value = Mathf.Clamp(value.flowScale, FlowScaleMin, FlowScaleMax);
      timeDepthInput.Value = currentTimeDepth.Value;
      flowScaleInput.Value = currentFlowScale.Value;
    }

    protected override void SetupEvent()
    {
      var shader = Resources.Load<Shader>("SRBufferSample");
      // A missing shader is only logged; material stays null and Update skips all rendering.
      if (shader == null) Debug.LogError("[BufferSample] Resources/SRBufferSample shader was not found.");
      else material = new Material(shader);

      timeDepthInput.OnFloatChanged.Subscribe(v =>
      {
        float clamped = Mathf.Clamp01(v);
        currentTimeDepth.Value = clamped;
        // Out-of-range port input is written back clamped; the property ignores the repeated equal
        // value, so the loop ends.
        if (!Mathf.Approximately(clamped, v)) timeDepthInput.Value = clamped;
      }).AddTo(this);
      // Writes the port without a guard; the port handler then sets the property to the same
      // value, which UniRx's ReactiveProperty does not publish again.
      currentTimeDepth.Subscribe(v => timeDepthInput.Value = v).AddTo(this);

      flowScaleInput.OnFloatChanged.Subscribe(v =>
      {
        float clamped = Mathf.Clamp(v, FlowScaleMin, FlowScaleMax);
        currentFlowScale.Value = clamped;
        if (!Mathf.Approximately(clamped, v)) flowScaleInput.Value = clamped;
      }).AddTo(this);
      currentFlowScale.Subscribe(v => flowScaleInput.Value = v).AddTo(this);

      buffer.OnDisconnect.Subscribe(_ => ClearOutput()).AddTo(this);
    }

    private void Update()
    {
      var source = buffer.Value;
      // With no buffer or no material the previous output is left untouched.
      if (source == null || material == null) return;

      EnsureOutput(source.Width, source.Height);

      // Fails when the buffer does not expose its frames as a texture array; count is the number
      // of filled slices and oldest is the slice index of the oldest one.
      bool hasTexture = source.TryGetTextureArray(out var textureArray, out int count, out int oldest);
      // The label exists only after InitCustomUI, so the check avoids a null reference before the
      // UI is built.
      if (warningLabel != null)
        warningLabel.style.display = hasTexture ? DisplayStyle.None : DisplayStyle.Flex;

      if (!hasTexture || count == 0)
      {
        ClearOutput();
        return;
      }

      var flowField = flow.Value;
      material.SetTexture("_FrameArray", textureArray);
      // A missing flow field or time map is replaced with a black texture, so the shader always
      // has a bound input.
      material.SetTexture("_FlowTex", flowField != null && flowField.Texture != null ? flowField.Texture : Texture2D.blackTexture);
      material.SetTexture("_TimeMap", timeMap.Value != null ? timeMap.Value : Texture2D.blackTexture);
      material.SetFloat("_TimeDepth", currentTimeDepth.Value);
      material.SetFloat("_FlowScale", currentFlowScale.Value);
      material.SetFloat("_FrameCount", count);
      // Capacity and oldest slice are passed as well as count, so the shader can find slices by
      // age within the array.
      material.SetFloat("_Capacity", source.CapacityFrames);
      material.SetFloat("_OldestSlice", oldest);

      // No source texture is given; the shader reads its frames from _FrameArray.
      Graphics.Blit(null, outputTexture, material, 0);
    }

    private void EnsureOutput(int width, int height)
    {
      if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;

      ReleaseOutput();
      // Default filter and wrap settings are used here, unlike the two reading modules.
      outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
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

    /// <summary>
    /// Assigned in InitCustomUI and shown by Update only while the buffer has no texture array.
    /// </summary>
    private Label warningLabel;

    public override void InitCustomUI()
    {
      var container = new VisualElement();

      var depthSlider = ModuleUIHelper.CreateSlider(currentTimeDepth, this, 0f, 1f);
      depthSlider.label = "Time Depth";
      depthSlider.showInputField = true;
      container.Add(depthSlider);
      RegisterMidiControl("timeDepth", v => currentTimeDepth.Value = Mathf.Clamp01(v), depthSlider);

      var flowSlider = ModuleUIHelper.CreateSlider(currentFlowScale, this, FlowScaleMin, FlowScaleMax);
      flowSlider.label = "Flow Scale";
      flowSlider.showInputField = true;
      container.Add(flowSlider);
      // MIDI 0..1 maps linearly to −2..2, so 0.5 gives a flow scale of 0.
      RegisterMidiControl("flowScale", v => currentFlowScale.Value = Mathf.Lerp(FlowScaleMin, FlowScaleMax, v), flowSlider);

      warningLabel = new Label("Enable Shader Access on the Frame Buffer.");
      container.Add(warningLabel);

      GeneratedNode.AddContent(container);
    }

    protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
    {
      // Both current values are stored into the supplied data object for saving.
      data = (BufferSampleModuleData)md;
      data.timeDepth = currentTimeDepth.Value;
      data.flowScale = currentFlowScale.Value;
      return data;
    }

    [Serializable]
    public class BufferSampleModuleData : PolymorphicModuleData
    {
      public float timeDepth = 1f;
      public float flowScale = 1f;
    }

    protected override void OnModuleDestroy()
    {
      ReleaseOutput();
      // The material was created by this module, so it is destroyed here along with the texture.
      if (material != null) UnityEngine.Object.Destroy(material);
      buffer.Dispose();
      flow.Dispose();
      timeMap.Dispose();
      timeDepthInput.Dispose();
      flowScaleInput.Dispose();
    }
  }
}
