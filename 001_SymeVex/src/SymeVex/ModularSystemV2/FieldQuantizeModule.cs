/*
 * Snaps an incoming flow field's direction and magnitude to discrete steps by blitting it through
 * pass 17 of the SRField shader into a render texture of the same size. The angle and magnitude
 * step counts are reactive properties clamped to 0..16 and 0..8. They are loaded through Apply and
 * saved through GetDerivedModuleData. Update does nothing until both the material and an input
 * texture exist. Disconnecting the input clears the output to zero, so it does not keep showing
 * the last frame.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
	[NodeCategory("Field", "Field Quantize", "Snaps flow direction and magnitude to steps", 17, "FieldQuantize", false, null)]
	public class FieldQuantizeModule : Module
	{
		private const int FieldQuantizePass = 17;
		private const int MaxAngleSteps = 16;
		private const int MaxMagSteps = 8;
		/// <summary>
		/// Sent to the shader every frame as the magnitude reference for the step calculation; it
		/// cannot be edited by the user.
		/// </summary>
		private const float MagnitudeReference = 0.5f;

		/// <summary>
		/// Property IDs are looked up once per class instead of hashing the names on every SetFloat
		/// call.
		/// </summary>
		private static readonly int AngleStepsId = Shader.PropertyToID("_AngleSteps");
		private static readonly int MagStepsId = Shader.PropertyToID("_MagSteps");
		private static readonly int MagReferenceId = Shader.PropertyToID("_MagReference");

		[InputPort("Flow", "Flow", 0)]
		public FlowFieldInput flowInput = new FlowFieldInput();

		[OutputPort("Out", "Out", 0)]
		public FlowFieldOutput flowOutput = new FlowFieldOutput();

		public readonly ReactiveProperty<int> currentAngleSteps = new ReactiveProperty<int>(8);
		/// <summary>
		/// The UI labels 0 as off, so by default magnitudes are left unquantized while angles use 8
		/// steps.
		/// </summary>
		public readonly ReactiveProperty<int> currentMagSteps = new ReactiveProperty<int>(0);

		[SerializeField]
		private FieldQuantizeModuleData data;

		private Material material;
		private RenderTexture outputTexture;

		/// <summary>
		/// Null until the first frame with an input texture, and replaced whenever the input size
		/// changes.
		/// </summary>
		public RenderTexture OutputTexture => outputTexture;

		[Serializable]
		public class FieldQuantizeModuleData : PolymorphicModuleData
		{
			public int angleSteps = 8;
			public int magSteps = 0;
		}

		protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
		{
			data = new FieldQuantizeModuleData
			{
				moduleType = ModuleType.Normal,
				moduleID = id,
			};
			// Runs the defaults through the same clamping as loaded data.
			Apply(data);
			return data;
		}

		protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
		{
			if (!PolymorphicModuleData.TryCast<FieldQuantizeModuleData>(baseData, rawJson, out var next))
			{
				return false;
			}
			data = next;
			Apply(data);
			moduleData = data;
			return true;
		}

		private void Apply(FieldQuantizeModuleData value)
		{
			currentAngleSteps.Value = Mathf.Clamp(value.angleSteps, 0, MaxAngleSteps);
			currentMagSteps.Value = Mathf.Clamp(value.magSteps, 0, MaxMagSteps);
		}

		protected override void SetupEvent()
		{
			var shader = Resources.Load<Shader>("SRField");
			if (shader == null)
			{
				Debug.LogError("[FieldQuantize] Resources/SRField shader was not found.");
			}
			else
			{
				material = new Material(shader);
			}

			currentAngleSteps.Subscribe(v =>
			{
				int clamped = Mathf.Clamp(v, 0, MaxAngleSteps);
				// Integers compare exactly, so a typed value of 20 is rewritten to 16 and -3 to 0.
				if (clamped != v)
				{
					currentAngleSteps.Value = clamped;
				}
			}).AddTo(this);
			currentMagSteps.Subscribe(v =>
			{
				int clamped = Mathf.Clamp(v, 0, MaxMagSteps);
				if (clamped != v)
				{
					currentMagSteps.Value = clamped;
				}
			}).AddTo(this);
			// Needed because Update stops blitting once there is no input, which would otherwise
			// leave the old contents in the output.
			flowInput.OnDisconnect.Subscribe(_ => { ClearOutput(); }).AddTo(this);
		}

		void Update()
		{
			FlowField flow = flowInput.Value;
			if (material == null || flow == null || flow.Texture == null)
			{
				return;
			}
			// Follows the input size, so a resized upstream field causes a new output texture and
			// a new FlowField on flowOutput.
			EnsureOutput(flow.Width, flow.Height);
			// Clamped again so the shader only ever receives counts within range.
			material.SetFloat(AngleStepsId, Mathf.Clamp(currentAngleSteps.Value, 0, MaxAngleSteps));
			material.SetFloat(MagStepsId, Mathf.Clamp(currentMagSteps.Value, 0, MaxMagSteps));
			material.SetFloat(MagReferenceId, MagnitudeReference);
			// The pass index must match the quantize pass in the SRField shader.
			Graphics.Blit(flow.Texture, outputTexture, material, FieldQuantizePass);
		}

		private void EnsureOutput(int width, int height)
		{
			if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
			{
				return;
			}
			ReleaseOutput();
			outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.RGHalf)
			{
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
				name = "FieldQuantize Output"
			};
			outputTexture.Create();
			flowOutput.OnNext(new FlowField(outputTexture));
		}

		private void ClearOutput()
		{
			if (outputTexture == null)
			{
				return;
			}
			// Restores the previous active target so the rest of the frame's rendering is
			// unaffected; the clear sets colour and depth to zero.
			var previous = RenderTexture.active;
			RenderTexture.active = outputTexture;
			GL.Clear(true, true, Color.clear);
			RenderTexture.active = previous;
		}

		public override void InitCustomUI()
		{
			var container = new VisualElement();
			container.Add(new Label("Angle Steps (0=off)"));
			container.Add(ModuleUIHelper.CreateIntField(currentAngleSteps, this));
			container.Add(new Label("Mag Steps (0=off)"));
			container.Add(ModuleUIHelper.CreateIntField(currentMagSteps, this));
			GeneratedNode.AddContent(container);
		}

		protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
		{
			// Throws on a mismatched data type; otherwise writes the current counts into md for
			// saving.
			data = (FieldQuantizeModuleData)md;
			data.angleSteps = currentAngleSteps.Value;
			data.magSteps = currentMagSteps.Value;
			return data;
		}

		private void ReleaseOutput()
		{
			if (outputTexture != null)
			{
				// Frees the GPU memory before destroying the object; nulling the field lets
				// EnsureOutput rebuild.
				outputTexture.Release();
				UnityEngine.Object.Destroy(outputTexture);
				outputTexture = null;
			}
		}

		protected override void OnModuleDestroy()
		{
			ReleaseOutput();
			if (material != null)
			{
				UnityEngine.Object.Destroy(material);
			}
			// Disposes the input after the texture and material are gone.
			flowInput.Dispose();
		}
	}
}
