/*
 * Multiplies, rotates and optionally negates an incoming flow field by blitting it through pass 2
 * of the SRField shader into a render texture of the same size. Gain can come from the slider,
 * MIDI or the Gain port and is kept within -4..4. Rotation is given in degrees within -180..180
 * and is converted to radians for the shader. Apply loads saved values, SetupEvent creates the
 * material and links the gain port both ways, Update blits once an input texture exists, and a
 * disconnect clears the output.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
	[NodeCategory("Field", "Field Scale", "Scales, rotates, or flips a flow field", 3, "FieldScale", false, null)]
	public class FieldScaleModule : Module
	{
		private const int FieldScalePass = 2;

		[InputPort("Flow", "Flow", 0)]
		public FlowFieldInput flowInput = new FlowFieldInput();

		[InputPort("Gain", "Gain", 1)]
		public FloatInput gainInput = new FloatInput(true);

		[OutputPort("Out", "Out", 0)]
		public FlowFieldOutput flowOutput = new FlowFieldOutput();

		/// <summary>
		/// Runtime values edited by the slider, toggle, MIDI or the Gain port; GetDerivedModuleData
		/// copies them into the saved data.
		/// </summary>
		public readonly ReactiveProperty<float> currentGain = new ReactiveProperty<float>(1f);
		public readonly ReactiveProperty<float> currentRotate = new ReactiveProperty<float>(0f);
		public readonly ReactiveProperty<bool> currentInvert = new ReactiveProperty<bool>(false);

		[SerializeField]
		private FieldScaleModuleData data;

		private Material material;
		private RenderTexture outputTexture;

		[Serializable]
		public class FieldScaleModuleData : PolymorphicModuleData
		{
			public float gain = 1f;
			public float rotate = 0f;
			public bool invert = false;
		}

		protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
		{
			data = new FieldScaleModuleData
			{
				moduleType = ModuleType.Normal,
				moduleID = id,
			};
			Apply(data);
			return data;
		}

		protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
		{
			if (!PolymorphicModuleData.TryCast<FieldScaleModuleData>(baseData, rawJson, out var next))
			{
				return false;
			}
			data = next;
			Apply(data);
			moduleData = data;
			return true;
		}

		private void Apply(FieldScaleModuleData value)
		{
			currentGain.Value = Mathf.Clamp(value.gain, -4f, 4f);
			currentRotate.Value = Mathf.Clamp(value.rotate, -180f, 180f);
			currentInvert.Value = value.invert;
			// Mirrors the loaded gain onto the port so the two start out equal.
			gainInput.Value = currentGain.Value;
		}

		protected override void SetupEvent()
		{
			var shader = Resources.Load<Shader>("SRField");
			if (shader == null)
			{
				Debug.LogError("[FieldScale] Resources/SRField shader was not found.");
			}
			else
			{
				material = new Material(shader);
			}

			gainInput.OnFloatChanged.Subscribe(v =>
			{
				// A port value of 6 becomes gain 4 and the port is rewritten to 4, so the port
				// never holds more than the module uses.
				float clamped = Mathf.Clamp(v, -4f, 4f);
				currentGain.Value = clamped;
				if (!Mathf.Approximately(clamped, v))
				{
					gainInput.Value = clamped;
				}
			}).AddTo(this);
			// Slider and MIDI changes reach the port through this subscription; the echo back
			// through OnFloatChanged stops because the value is unchanged.
			currentGain.Subscribe(v => { gainInput.Value = v; }).AddTo(this);
			// Clears the output on unplug, since Update stops writing once there is no input.
			flowInput.OnDisconnect.Subscribe(_ => { ClearOutput(); }).AddTo(this);
		}

		void Update()
		{
			FlowField flow = flowInput.Value;
			if (material == null || flow == null || flow.Texture == null)
			{
				return;
			}
			EnsureOutput(flow.Width, flow.Height);
			// Invert is folded into the sign of the gain, so gain 2 with invert on sends -2.
			material.SetFloat("_Gain", currentGain.Value * (currentInvert.Value ? -1f : 1f));
			// Example: 90 degrees becomes about 1.5708 radians.
			material.SetFloat("_RotateRad", currentRotate.Value * Mathf.Deg2Rad);
			Graphics.Blit(flow.Texture, outputTexture, material, FieldScalePass);
		}

		private void EnsureOutput(int width, int height)
		{
			if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
			{
				return;
			}
			ReleaseOutput();
			// Uses four half-float channels and is rebuilt only when the input size changes.
			outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
			{
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
				name = "FieldScale Output"
			};
			outputTexture.Create();
			// Downstream modules receive a new FlowField only when the texture is created or
			// resized.
			flowOutput.OnNext(new FlowField(outputTexture));
		}

		private void ClearOutput()
		{
			if (outputTexture == null)
			{
				return;
			}
			// Clears to transparent black and then restores the previous active target.
			var previous = RenderTexture.active;
			RenderTexture.active = outputTexture;
			GL.Clear(true, true, Color.clear);
			RenderTexture.active = previous;
		}

		public override void InitCustomUI()
		{
			var container = new VisualElement();
			var gain = ModuleUIHelper.CreateSlider(currentGain, this, -4f, 4f);
			gain.label = "Gain";
			container.Add(gain);
			// MIDI 0..1 maps linearly, so 0.75 gives gain 2.
			RegisterMidiControl("gain", v => { currentGain.Value = Mathf.Lerp(-4f, 4f, v); }, gain);

			var rotate = ModuleUIHelper.CreateSlider(currentRotate, this, -180f, 180f);
			rotate.label = "Rotate";
			container.Add(rotate);
			// Example: 0.25 gives -90 degrees.
			RegisterMidiControl("rotate", v => { currentRotate.Value = Mathf.Lerp(-180f, 180f, v); }, rotate);

			var invert = ModuleUIHelper.CreateToggle(currentInvert, this, "Invert");
			container.Add(invert);
			// A control value above 0.5 turns invert on, and anything else turns it off.
			RegisterMidiControl("invert", v => { currentInvert.Value = v > 0.5f; }, invert);
			GeneratedNode.AddContent(container);
		}

		protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
		{
			// Throws if md belongs to another module's data type.
			data = (FieldScaleModuleData)md;
			data.gain = currentGain.Value;
			data.rotate = currentRotate.Value;
			data.invert = currentInvert.Value;
			return data;
		}

		private void ReleaseOutput()
		{
			if (outputTexture != null)
			{
				// Frees the GPU memory, destroys the object, and nulls the field so EnsureOutput
				// rebuilds.
				outputTexture.Release();
				UnityEngine.Object.Destroy(outputTexture);
				outputTexture = null;
			}
		}

		protected override void OnModuleDestroy()
		{
			// Both inputs are disposed after the texture and material are freed.
			ReleaseOutput();
			if (material != null)
			{
				UnityEngine.Object.Destroy(material);
			}
			flowInput.Dispose();
			gainInput.Dispose();
		}
	}
}
