/*
 * Lets the user pick a window or screen to capture, copies its frames each frame into a render
 * texture and publishes that texture to the node's output. Awake builds the texture, fills the
 * dropdown from the capture targets and selects the first one. A dropdown change calls
 * OnChangeValue, which switches the capture client's target and raises isChange. The next Update
 * then waits for the client's texture and resizes the output to match. Update also rebuilds the
 * dropdown list each frame unless the list is open, and the chosen index is saved into and
 * restored from WindowCaptureModuleData.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Ruccho.GraphicsCapture;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
	public class WindowCaptureModule : Module
	{
		[SerializeField] private WindowCaptureModuleData windowCaptureModuleData;

		[Header("In/Out")]
		[SerializeField] private RenderTextureOutput renderTextureOutput;

		[Header("uGUI")]
		[SerializeField] private TMPro.TMP_Dropdown dropdownTMP;

		/// <summary>
		/// Parallel lists: dropdown option i is the name of the i-th target, except for a name
		/// appended at the end when the current target is no longer listed.
		/// </summary>
		private IEnumerable<ICaptureTarget> _targets;
		private List<string> _sourceNames;
		private bool _disableCallback;
		private CaptureClient client = new CaptureClient();
		private RenderTexture captureRenderTexture;
		private bool isChange;

		/// <summary>
		/// Counts the dropdown as open while it has more than three children, so Update does not
		/// replace the options while the user is choosing.
		/// </summary>
		private bool IsOpened
		{
			get
			{
				return dropdownTMP.transform.childCount > 3;
			}
		}

		[System.Serializable]
		public class WindowCaptureModuleData : PolymorphicModuleData
		{
			/// <summary>
			/// Dropdown position saved with the module; Init writes it back to the dropdown on
			/// restore.
			/// </summary>
			public int captureWindowIndex;
		}

		public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
		{
			// Starts from fresh data; on a cast failure this empty object, without a GUID, is what
			// ends up in moduleData.
			windowCaptureModuleData = new WindowCaptureModuleData();
			//親のModuleクラスに存在する初期化処理 コメント外さない
			base.Init(null, null, id);

			windowCaptureModuleData.moduleType = ModuleType.Normal;
			windowCaptureModuleData.moduleID = id;

			//初回時
			if (_moduleData == null)
			{
				// First creation: a new GUID in "N" format (32 hex digits, no hyphens) identifies
				// the module.
				windowCaptureModuleData.guidStr = System.Guid.NewGuid().ToString("N");
				windowCaptureModuleData.moduleName = gameObject.name;
			}
			//2回目以降
			else
			{
				if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out WindowCaptureModuleData castData))
				{
					windowCaptureModuleData = castData;
					dropdownTMP.value = windowCaptureModuleData.captureWindowIndex;
					gameObject.transform.localPosition = windowCaptureModuleData.position;
					SetupMidiFromModuleData(windowCaptureModuleData);
				}
				else
				{
					Debug.LogError("キャスト失敗");
				}
			}
			moduleData = windowCaptureModuleData;
		}

		protected override void SetupEvent()
		{
			//アウトプット系イベント
			dropdownTMP.onValueChanged.AsObservable().Subscribe(x => { OnChangeValue(x); }).AddTo(this);
		}

		private async void Awake()
		{
			// Sized from the global settings at first; HandleTextureChange later resizes it to the
			// captured source.
			captureRenderTexture = new RenderTexture(GlobalSettings.Instance.Global_x_width, GlobalSettings.Instance.Global_y_height, 0, RenderTextureFormat.ARGB32);
			InitializePlatformSpecific();
			// Filling the dropdown fires onValueChanged, so the flag makes OnChangeValue ignore
			// these programmatic changes.
			_disableCallback = true;
			dropdownTMP.ClearOptions();
			dropdownTMP.AddOptions(_sourceNames);
			dropdownTMP.value = 0;
			dropdownTMP.RefreshShownValue();
			_disableCallback = false;

			OnChangeValue(0);
		}

		private void InitializePlatformSpecific()
		{
			_targets = Utils.GetTargets();

			_sourceNames = _targets.Select(target => target.Description).ToList();

			var currentIndex = 0;
			if (client.CurrentTarget != null)
			{
				currentIndex = _sourceNames.IndexOf(client.CurrentTarget.Description);
			}
			// Only reachable when a current target exists but is missing from the fresh list; its
			// name is kept so the dropdown can still show it.
			if (currentIndex < 0)
			{
				currentIndex = _sourceNames.Count;
				_sourceNames.Add(client.CurrentTarget.Description);
			}
		}

		private async void Update()
		{
			if (isChange)
			{
				// Cleared before the resize starts, so an Update during the wait does not start the
				// same resize again.
				isChange = false;
				await HandleTextureChange();
			}
			UpdateCaptureTexture();

			if (IsOpened)
			{
				return;
			}

			UpdateDropdownList();
		}

		private async UniTask HandleTextureChange()
		{
			// The client may not have a texture right after SetTarget, so this polls once per
			// frame until it does.
			while (client.GetTexture() == null)
			{
				await UniTask.DelayFrame(1);
			}

			// A created RenderTexture cannot change size, so it is released, resized and
			// re-created; the same object is then sent again so downstream nodes pick up the new
			// size.
			captureRenderTexture.Release();
			captureRenderTexture.width = client.GetTexture().width;
			captureRenderTexture.height = client.GetTexture().height;
			captureRenderTexture.Create();
			renderTextureOutput.OnNext(captureRenderTexture);
		}

		/// <summary>
		/// Together these flip vertically: a sampled v becomes v * -1 + 1, so v = 0 reads row 1 and
		/// v = 1 reads row 0.
		/// </summary>
		private Vector2 scale = new Vector2(1, -1);
		private Vector2 offset = new Vector2(0, 1);

		private void UpdateCaptureTexture()
		{
			Graphics.Blit(client.GetTexture(), captureRenderTexture, scale, offset);
		}

		private void UpdateDropdownList()
		{
			_targets = Utils.GetTargets();

			_sourceNames = _targets.Select(target => target.Description).ToList();

			var currentIndex = 0;
			if (client.CurrentTarget != null)
			{
				currentIndex = _sourceNames.IndexOf(client.CurrentTarget.Description);
			}
			if (currentIndex < 0)
			{
				currentIndex = _sourceNames.Count;
				_sourceNames.Add(client.CurrentTarget.Description);
			}

			// Same guard as in Awake, so rebuilding the list and restoring currentIndex does not
			// call SetTarget again.
			_disableCallback = true;
			dropdownTMP.ClearOptions();
			dropdownTMP.AddOptions(_sourceNames);
			dropdownTMP.value = currentIndex;
			dropdownTMP.RefreshShownValue();
			_disableCallback = false;

		}

		public void OnChangeValue(int value)
		{
			// Dropdown index maps directly to _targets through ElementAt.
			if (_disableCallback) { return; }
			var t = _targets.ElementAt(value);
			try
			{
				client.SetTarget(t);

				// Set only after SetTarget succeeds, so a failed switch leaves the output texture
				// size unchanged.
				isChange = true;
			}
			catch (CreateCaptureException ex)
			{
				Debug.LogError("Failed to start capturing: " + ex.Message);
			}
		}

		//ノードの移動時のイベントでゲームオブジェクトの情報が更新されMonoBehaviorを
		//継承したクラスから読み取っているためここで処理を書く 書かなければ移動前の位置情報を読む（その１時前）
		protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
		{
			windowCaptureModuleData = (WindowCaptureModuleData)md;
			// Copies the live dropdown choice into the data that gets saved, so Init can restore
			// it next time.
			windowCaptureModuleData.captureWindowIndex = dropdownTMP.value;
			md = windowCaptureModuleData;
			return md;
		}

		private void OnDestroy()
		{
			// Frees the capture client and the render texture that Awake created.
			client?.Dispose();
			if (captureRenderTexture != null)
			{
				captureRenderTexture.Release();
				Destroy(captureRenderTexture);
			}
		}
	}
}
