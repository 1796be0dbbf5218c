/*
 * Produces an animated two-channel flow texture each frame by running pass 0 of the SRField shader
 * into a render texture a quarter of the global output size. Scale, speed, offset and seed live in
 * reactive properties. Apply copies fresh or loaded data into them, and SetupEvent creates the
 * material and wires up clamping and the offset port. Update advances a phase and blits, and
 * GetDerivedModuleData writes the properties back for saving. Update does nothing unless
 * SetupEvent managed to create the material, and OnModuleDestroy frees the texture and material.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
	[NodeCategory("Field", "Field Noise", "Generates an animated curl-noise flow field", 0, "FieldNoise", false, null)]
	public class FieldNoiseModule : Module
	{
		private const int CurlNoisePass = 0;
		private const int ResolutionDivisor = 4;

		[InputPort("Offset", "Offset", 0)]
		public FloatInput offsetInput = new FloatInput(true);

		[OutputPort("Flow", "Flow", 0)]
		public FlowFieldOutput flowOutput = new FlowFieldOutput();

		/// <summary>
		/// Runtime values edited by the UI, MIDI and the offset port; Apply and the SetupEvent
		/// subscriptions keep scale within 0.25 to 16 and speed within -4 to 4, while seed and
		/// offset are not clamped.
		/// </summary>
		public readonly ReactiveProperty<float> currentScale = new ReactiveProperty<float>(3f);
		public readonly ReactiveProperty<float> currentSpeed = new ReactiveProperty<float>(0.5f);
		public readonly ReactiveProperty<float> currentOffset = new ReactiveProperty<float>(0f);
		public readonly ReactiveProperty<int> currentSeed = new ReactiveProperty<int>(1);

		[SerializeField]
		private FieldNoiseModuleData data;

		private Material material;
		private RenderTexture outputTexture;
		/// <summary>
		/// Accumulated animation time, speed times elapsed seconds; it is not saved, so a reloaded
		/// module restarts from zero plus the saved offset.
		/// </summary>
		private float phase;

		[Serializable]
		public class FieldNoiseModuleData : PolymorphicModuleData
		{
			public float scale = 3f;
			public float speed = 0.5f;
			public float offset = 0f;
			public int seed = 1;
		}

		protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
		{
			// Only a newly created module gets a fresh seed; loaded modules keep the seed stored
			// in their data.
			data = new FieldNoiseModuleData
			{
				moduleType = ModuleType.Normal,
				moduleID = id,
				seed = Module.NewSeed()
			};
			Apply(data);
			return data;
		}

		protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
		{
			// Returns false without touching any state when the saved data does not convert to
			// this module's data type.
			if (!PolymorphicModuleData.TryCast<FieldNoiseModuleData>(baseData, rawJson, out var next))
			{
				return false;
			}
			data = next;
			Apply(data);
			moduleData = data;
			return true;
		}

		private void Apply(FieldNoiseModuleData value)
		{
			currentScale.Value = Mathf.Clamp(value.scale, 0.25f, 16f);
			currentSpeed.Value = Mathf.Clamp(value.speed, -4f, 4f);
			currentOffset.Value = value.offset;
			currentSeed.Value = value.seed;
			// Pushes the loaded offset to the port so the port and currentOffset start out equal.
			offsetInput.Value = currentOffset.Value;
		}

		protected override void SetupEvent()
		{
			var shader = Resources.Load<Shader>("SRField");
			if (shader == null)
			{
				Debug.LogError("[FieldNoise] Resources/SRField shader was not found.");
			}
			else
			{
				material = new Material(shader);
			}

			// The port and currentOffset mirror each other; the echo stops because a reactive
			// property does not re-notify when set to the value it already holds.
			offsetInput.OnFloatChanged.Subscribe(v => { currentOffset.Value = v; }).AddTo(this);
			currentOffset.Subscribe(v => { offsetInput.Value = v; }).AddTo(this);
			currentScale.Subscribe(v =>
			{
				float clamped = Mathf.Clamp(v, 0.25f, 16f);
				// An out-of-range write such as 20 is replaced by 16 from inside the subscription;
				// Approximately avoids rewriting on tiny float differences.
				if (!Mathf.Approximately(clamped, v))
				{
					currentScale.Value = clamped;
				}
			}).AddTo(this);
			currentSpeed.Subscribe(v =>
			{
				float clamped = Mathf.Clamp(v, -4f, 4f);
				if (!Mathf.Approximately(clamped, v))
				{
					currentSpeed.Value = clamped;
				}
			}).AddTo(this);
		}

		void Update()
		{
			if (material == null)
			{
				return;
			}
			EnsureOutput();
			// Example: speed 0.5 at 60 frames per second adds about 0.0083 per frame, so the phase
			// grows by 0.5 each second; a negative speed runs it backward.
			phase += currentSpeed.Value * Time.deltaTime;
			material.SetFloat("_Scale", currentScale.Value);
			material.SetFloat("_Phase", phase + currentOffset.Value);
			material.SetFloat("_Seed", currentSeed.Value);
			// The source is null, so the pass builds the field from its parameters alone.
			Graphics.Blit(null, outputTexture, material, CurlNoisePass);
		}

		private void EnsureOutput()
		{
			// Example: a 1920 by 1080 global size gives a 480 by 270 texture; Max keeps each side
			// at least 1.
			int width = Mathf.Max(1, GlobalSettings.Instance.Global_x_width / ResolutionDivisor);
			int height = Mathf.Max(1, GlobalSettings.Instance.Global_y_height / ResolutionDivisor);
			if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
			{
				return;
			}
			ReleaseOutput();
			outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
			{
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
				name = "FieldNoise Flow"
			};
			outputTexture.Create();
			// A new FlowField is published only when the texture is recreated, so downstream
			// modules pick up the replacement after a resize.
			flowOutput.OnNext(new FlowField(outputTexture));
		}

		public override void InitCustomUI()
		{
			var container = new VisualElement();
			var scale = ModuleUIHelper.CreateSlider(currentScale, this, 0.25f, 16f);
			scale.label = "Scale";
			container.Add(scale);
			// MIDI values map linearly, so 0.5 gives scale 8.125; Mathf.Lerp clamps its input to
			// 0..1.
			RegisterMidiControl("scale", v => { currentScale.Value = Mathf.Lerp(0.25f, 16f, v); }, scale);

			var speed = ModuleUIHelper.CreateSlider(currentSpeed, this, -4f, 4f);
			speed.label = "Speed";
			container.Add(speed);
			RegisterMidiControl("speed", v => { currentSpeed.Value = Mathf.Lerp(-4f, 4f, v); }, speed);

			container.Add(new Label("Seed"));
			container.Add(ModuleUIHelper.CreateIntField(currentSeed, this));
			GeneratedNode.AddContent(container);
		}

		protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
		{
			// Throws if md is not this module's data type; the same object is filled and returned.
			data = (FieldNoiseModuleData)md;
			data.scale = currentScale.Value;
			data.speed = currentSpeed.Value;
			data.offset = currentOffset.Value;
			data.seed = currentSeed.Value;
			return data;
		}

		private void ReleaseOutput()
		{
			// Release frees the GPU memory, Destroy frees the object, and nulling the field makes
			// EnsureOutput rebuild on the next frame.
			if (outputTexture != null)
			{
				outputTexture.Release();
				UnityEngine.Object.Destroy(outputTexture);
				outputTexture = null;
			}
		}

		protected override void OnModuleDestroy()
		{
			// Uses the same release as a resize, then frees the material that SetupEvent created.
			ReleaseOutput();
			if (material != null)
			{
				UnityEngine.Object.Destroy(material);
			}
			offsetInput.Dispose();
		}
	}
}
