/*
 * Plays a connected FrameBuffer into an owned RenderTexture by moving a fractional playhead
 * through the buffer's absolute frame numbers by speed × Time.deltaTime × StoreFps on each Update.
 * Speed, play and loop are mirrored both ways between the input ports and reactive properties, so
 * ports, UI, MIDI and saved data agree. Loop bounds are latched from the buffer's oldest and
 * newest frames and re-latched on a wrap, retrigger, source change, loop toggle or load, so frames
 * recorded meanwhile join the next pass. With loop off the head is clamped to the live range
 * instead. A new or reconnected buffer restarts the head at the edge matching the sign of speed.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
  [NodeCategory("Record", "Buffer Player", "Plays the full input buffer. Negative speed reverses; Loop repeats; Retrigger returns to the direction-aware edge", 2, "BufferPlayer", false, null)]
  public class BufferPlayerModule : Module
  {
    [SerializeField] private BufferPlayerModuleData data;
    [InputPort("Buffer", "Buffer", 0)] public FrameBufferInput buffer = new FrameBufferInput();
    [InputPort("Speed", "Speed", 1)] public FloatInput speed = new FloatInput(true);
    [InputPort("Play", "Play", 2)] public BoolInput play = new BoolInput(true);
    [InputPort("Loop", "Loop", 3)] public BoolInput loop = new BoolInput(true);
    [InputPort("Retrigger", "Retrigger", 4)] public TriggerInput retrigger = new TriggerInput(true);

    [OutputPort("Out", "Out", 0)] public RenderTextureOutput output = new RenderTextureOutput();

    /// <summary>
    /// Multiplier on the buffer's StoreFps: 1 plays at the stored rate, negative values play
    /// backwards.
    /// </summary>
    public readonly ReactiveProperty<float> currentSpeed = new ReactiveProperty<float>(1f);
    public readonly ReactiveProperty<bool> currentPlaying = new ReactiveProperty<bool>(true);
    public readonly ReactiveProperty<bool> currentLoopEnabled = new ReactiveProperty<bool>(true);

    /// <summary>
    /// Last buffer seen, compared by reference so that a different buffer object resets the head
    /// and the loop bounds.
    /// </summary>
    private FrameBuffer activeBuffer;
    /// <summary>
    /// Fractional position in the buffer's absolute frame numbering, rounded to the nearest frame
    /// only when a frame is read.
    /// </summary>
    private double absolutePlayhead;
    private long loopStartAbsolute;
    private long loopEndAbsolute;
    private bool headInitialized;
    /// <summary>
    /// Starts dirty so the first PreparePlayhead latches bounds before any wrap test uses them.
    /// </summary>
    private bool loopBoundsDirty = true;
    private RenderTexture outputTexture;

    //Debug表示用: 実フレームとして読んでいる位置をframe番号シーケンスへ戻す
    public long AbsolutePlayhead => (long)Math.Round(absolutePlayhead);
    //loop window下限（latch時のoldestフレーム）
    public long LoopStartAbsolute => loopStartAbsolute;
    public long LoopEndAbsolute => loopEndAbsolute;

    protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
    {
      data = new BufferPlayerModuleData
      {
        moduleType = ModuleType.Normal,
        moduleID = id
      };
      Apply(data);
      return data;
    }

    protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
    {
      if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BufferPlayerModuleData loaded)) return false;

      data = loaded;
      Apply(data);
      // The loaded instance becomes the base moduleData, so later saves write into it.
      moduleData = data;
      return true;
    }

    private void Apply(BufferPlayerModuleData value)
    {
      currentSpeed.Value = value.speed;
      currentPlaying.Value = value.playing;
      currentLoopEnabled.Value = value.loopEnabled;

      speed.Value = currentSpeed.Value;
      play.Value = currentPlaying.Value;
      loop.Value = currentLoopEnabled.Value;
      // Bounds change only when flagged, so a loaded loop setting takes effect from the next
      // latch.
      loopBoundsDirty = true;
    }

    protected override void SetupEvent()
    {
      speed.OnFloatChanged.Subscribe(v => currentSpeed.Value = v).AddTo(this);
      play.OnBoolChanged.Subscribe(v => currentPlaying.Value = v).AddTo(this);
      loop.OnBoolChanged.Subscribe(v => currentLoopEnabled.Value = v).AddTo(this);

      // The Approximately and inequality guards stop a port change and the property echoing each
      // other without end.
      currentSpeed.Subscribe(v => { if (!Mathf.Approximately(speed.Value, v)) speed.Value = v; }).AddTo(this);
      currentPlaying.Subscribe(v => { if (play.Value != v) play.Value = v; }).AddTo(this);
      // Any write to the loop property flags the bounds for re-latching, even if the port already
      // held that value.
      currentLoopEnabled.Subscribe(v => { if (loop.Value != v) loop.Value = v; loopBoundsDirty = true; }).AddTo(this);

      retrigger.OnTriggerChanged.Subscribe(_ => Retrigger()).AddTo(this);

      buffer.OnDisconnect.Subscribe(_ =>
      {
        // Clearing activeBuffer makes PrepareSource treat whatever buffer is connected next as
        // new.
        activeBuffer = null;
        headInitialized = false;
        ClearOutput();
      }).AddTo(this);
    }

    private void Update()
    {
      var source = buffer.Value;
      if (source == null) return;

      // The texture is sized before the empty check, so an empty buffer still yields a cleared
      // black frame of the right size.
      EnsureOutput(source.Width, source.Height);
      PrepareSource(source);
      if (source.Count == 0)
      {
        ClearOutput();
        return;
      }
      PreparePlayhead(source);

      // Example: speed 1, deltaTime 1/60 s and StoreFps 30 give a step of 0.5 frames per Update.
      if (currentPlaying.Value) AdvancePlayhead(source, currentSpeed.Value * Time.deltaTime * source.StoreFps);

      // A frame number the buffer no longer holds or cannot read gives black output instead of the
      // last frame.
      if (!source.TryReadAbsolute((long)Math.Round(absolutePlayhead), outputTexture)) ClearOutput();
    }

    //実Time.deltaTimeを通さずに検証するための入口
    internal void AdvancePlayhead(FrameBuffer source, double deltaFrames)
    {
      // Preparing here as well lets direct calls work without Update having run first.
      PrepareSource(source);
      PreparePlayhead(source);

      absolutePlayhead += deltaFrames;

      if (!currentLoopEnabled.Value)
      {
        // Without loop the head stops at either live edge and stays there until speed turns or
        // Retrigger is called.
        absolutePlayhead = Math.Max(source.OldestAbsoluteFrame, Math.Min(source.NewestAbsoluteFrame, absolutePlayhead));
        return;
      }

      // Forward play follows the live oldest frame up, so a slow head never reads a dropped frame.
      if (deltaFrames >= 0d && absolutePlayhead < source.OldestAbsoluteFrame - 0.5d)
        absolutePlayhead = source.OldestAbsoluteFrame;

      // The 0.5 margins match the rounding: the head reads loopEnd until it passes loopEnd + 0.5.
      // Example: bounds 100..109, head 110.2 gives overflow 0.7, and after re-latching to the same
      // bounds, length 10 puts the head at 100 + Repeat(0.2, 10) = 100.2.
      if (deltaFrames >= 0d && absolutePlayhead > loopEndAbsolute + 0.5d)
      {
        double overflow = absolutePlayhead - (loopEndAbsolute + 0.5d);
        LatchLoopBounds(source);
        double length = Math.Max(1d, loopEndAbsolute - loopStartAbsolute + 1d);
        absolutePlayhead = loopStartAbsolute + Repeat(Math.Max(0d, overflow - 0.5d), length);
      }
      else if (deltaFrames < 0d)
      {
        // Frames below the live oldest are gone, so the reverse wrap point is the later of the
        // latched start and the oldest frame.
        long start = Math.Max(loopStartAbsolute, source.OldestAbsoluteFrame);
        if (absolutePlayhead < start - 0.5d)
        {
          double overflow = start - 0.5d - absolutePlayhead;
          LatchLoopBounds(source);
          double length = Math.Max(1d, loopEndAbsolute - loopStartAbsolute + 1d);
          // Example: start 100, head 99.3 gives overflow 0.2, and max(0, 0.2 − 0.5) = 0 puts the
          // head exactly on loopEnd.
          absolutePlayhead = loopEndAbsolute - Repeat(Math.Max(0d, overflow - 0.5d), length);
        }
      }
    }

    private void PrepareSource(FrameBuffer source)
    {
      if (ReferenceEquals(source, activeBuffer)) return;
      activeBuffer = source;
      headInitialized = false;
      loopBoundsDirty = true;
    }

    private void PreparePlayhead(FrameBuffer source)
    {
      if (!headInitialized)
      {
        // Reverse play starts at the newest frame, forward play at the oldest.
        absolutePlayhead = currentSpeed.Value < 0f
          ? source.NewestAbsoluteFrame : source.OldestAbsoluteFrame;
        headInitialized = true;
      }

      if (loopBoundsDirty) LatchLoopBounds(source);
    }

    private void LatchLoopBounds(FrameBuffer source)
    {
      loopStartAbsolute = source.OldestAbsoluteFrame;
      loopEndAbsolute = source.NewestAbsoluteFrame;
      loopBoundsDirty = false;
    }

    /// <summary>
    /// An empty or missing buffer leaves the head where it is; otherwise the bounds are refreshed
    /// before the jump.
    /// </summary>
    private void Retrigger()
    {
      var source = buffer.Value;
      if (source == null || source.Count == 0) return;
      LatchLoopBounds(source);
      //方向を考慮した進行開始端
      absolutePlayhead = currentSpeed.Value >= 0f ? loopStartAbsolute : loopEndAbsolute;
      // Marking the head initialized stops PreparePlayhead from overriding the jump on the next
      // Update.
      headInitialized = true;
    }

    /// <summary>
    /// Floored modulo giving a value in [0, length) for positive length, negative values included;
    /// Repeat(12.5, 10) = 2.5.
    /// </summary>
    private static double Repeat(double value, double length)
    {
      return value - Math.Floor(value / length) * length;
    }

    private void EnsureOutput(int width, int height)
    {
      // The texture is rebuilt only when the buffer's size changes; each new texture is published
      // on the output port.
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
      // The previously active render target is restored so other rendering in the frame is not
      // redirected.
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
      var container = new VisualElement();

      var playToggle = ModuleUIHelper.CreateToggle(currentPlaying, this, "Play");
      container.Add(playToggle);
      // MIDI values above 0.5 count as on.
      RegisterMidiControl("play", v => currentPlaying.Value = v > 0.5f, playToggle);

      var loopToggle = ModuleUIHelper.CreateToggle(currentLoopEnabled, this, "Loop");
      container.Add(loopToggle);
      RegisterMidiControl("loop", v => currentLoopEnabled.Value = v > 0.5f, loopToggle);

      var retriggerButton = ModuleUIHelper.CreateButton("Retrigger", Retrigger);
      container.Add(retriggerButton);
      RegisterMidiControl("retrigger", v => { if (v > 0.5f) Retrigger(); }, retriggerButton);

      var speedSlider = ModuleUIHelper.CreateSlider(currentSpeed, this, -4f, 4f);
      speedSlider.label = "Speed (- = Reverse)";
      speedSlider.showInputField = true;
      container.Add(speedSlider);
      // MIDI 0..1 maps linearly to −4..4, so 0.5 gives speed 0, a still frame.
      RegisterMidiControl("speed", v => currentSpeed.Value = Mathf.Lerp(-4f, 4f, v), speedSlider);

      GeneratedNode.AddContent(container);
    }

    protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
    {
      // Current values are written into the supplied data object, which is also kept as this
      // module's data.
      data = (BufferPlayerModuleData)md;
      data.speed = currentSpeed.Value;
      data.playing = currentPlaying.Value;
      data.loopEnabled = currentLoopEnabled.Value;
      return data;
    }

    [Serializable]
    public class BufferPlayerModuleData : PolymorphicModuleData
    {
      public float speed = 1f;
      public bool playing = true;
      public bool loopEnabled = true;

      public float loopStart;
      public float loopLength = 1f;
      public LoopLengthMode loopLengthMode;
    }

    public enum LoopLengthMode
    {
      Normalized,
      Seconds,
      Beats,
    }

    protected override void OnModuleDestroy()
    {
      ReleaseOutput();
      // Ports are disposed after the texture is released.
      buffer.Dispose();
      speed.Dispose();
      play.Dispose();
      loop.Dispose();
      retrigger.Dispose();
    }
  }
}
