/*
 * Takes a screenshot of every open window for documentation pages, plus one full-screen image. Run
 * creates a temporary GameObject whose coroutine restores minimized windows and collects visible,
 * non-detached windows. It saves the full screen first, then brings each window to the front,
 * captures the frame and saves the window's cropped area as PNG. Whether it finishes, exits early
 * or throws, the finally block reports the summary to the callback and destroys the temporary
 * object.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SymeVex.UIToolkit.NativeWindow;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
	/// <summary>
	/// ドキュメントページ用の個別ウィンドウスクリーンショット生成器。
	/// <see cref="Run"/> で起動する使い捨てコンポーネント。
	/// 開いている全ウィンドウを1枚ずつ切り出して PNG 保存し、フルスクリーンPNGも同梱する。
	/// </summary>
	public class DocsWindowCapturer : MonoBehaviour
	{
		private string outputDir;
		private System.Action<string> onFinished;

		/// <summary>シーン上に使い捨ての実行コンポーネントを生成して撮影を開始する</summary>
		public static void Run(string outputDir, System.Action<string> onFinished)
		{
			var go = new GameObject("__DocsWindowCapturer");
			var runner = go.AddComponent<DocsWindowCapturer>();
			runner.outputDir = outputDir;
			runner.onFinished = onFinished;
			runner.StartCoroutine(runner.CaptureAll());
		}

		private IEnumerator CaptureAll()
		{
			// Stays empty on every early exit, so the callback then receives an empty string.
			var summary = "";
			try
			{
				var ui = UIManager.instance;
				if (ui == null)
				{
					Debug.LogError("[DocsCapture] UIManager がありません。MainScene を Play してから実行してください");
					yield break;
				}

				Directory.CreateDirectory(outputDir);
				// 最小化中のウィンドウが残っていれば復帰させる
				if (MinimizedWindowManager.Instance != null)
				{
					MinimizedWindowManager.Instance.RestoreAllWindows();
				}

				// 撮影対象: 表示中のウィンドウ（親が非表示のものは除外）
				var targets = new List<Window>();
				foreach (var w in ui.Windows.Values)
				{
					if (w == null || w.panel == null)
					{
						continue;
					}

					if (w.parent != null && w.parent.resolvedStyle.display != DisplayStyle.Flex)
					{
						continue;
					}

					if (WindowDetachManager.instance != null)
					{
						WindowDetachManager.instance.GetDetachState(w, out var detachedCheck, out _, out _);
						if (detachedCheck)
						{
							// デタッチ中は本体のトップレベル化で座標系が崩れるため除外
							Debug.LogWarning($"[DocsCapture] デタッチ中のためスキップ: {w.Title.Value}");
							continue;
						}
					}

					targets.Add(w);
				}

				if (targets.Count == 0)
				{
					Debug.LogWarning("[DocsCapture] 撮影対象のウィンドウがありません（全て閉じているか未生成）");
					yield break;
				}

				// フルスクリーン（対象を切り替える前に先に撮る）
				yield return new WaitForEndOfFrame();
				var full = CaptureScreen();
				SavePng(full, Path.Combine(outputDir, "_full-screen.png"));
				// Each captured or cropped texture is destroyed right after use so the loop does
				// not accumulate them.
				Object.Destroy(full);

				var usedNames = new HashSet<string>();
				var saved = 0;
				foreach (var window in targets)
				{
					// 最前面化して撮影し、ウィンドウ部分を切り出す
					ui.SelectWindow(window);
					yield return new WaitForEndOfFrame();
					var tex = CaptureScreen();
					var cropped = CropWindow(tex, window);
					Object.Destroy(tex);
					if (cropped == null)
					{
						Debug.LogWarning($"[DocsCapture] 画面外のためスキップ: {window.Title.Value}");
						continue;
					}

					var safe = NodeThumbnail.NodeThumbnailBaker.SanitizeId(
						string.IsNullOrEmpty(window.Title.Value) ? window.WindowId : window.Title.Value);
					var name = safe;
					// HashSet.Add returns false for a name already used, so duplicate titles
					// become "Name_2", "Name_3" and so on.
					for (var n = 2; !usedNames.Add(name); n++)
					{
						name = $"{safe}_{n}";
					}

					SavePng(cropped, Path.Combine(outputDir, $"{name}.png"));
					Object.Destroy(cropped);
					saved++;
				}

				summary = $"{saved}/{targets.Count} ウィンドウを書き出しました → {outputDir}";
				Debug.Log($"[DocsCapture] {summary}");
			}
			finally
			{
				onFinished?.Invoke(summary);
				Destroy(gameObject);
			}
		}

		private static Texture2D CaptureScreen()
		{
			return ScreenCapture.CaptureScreenshotAsTexture();
		}

		/// <summary>スクリーンキャプチャを論理ピクセル(ウィンドウの rect)で切り出す</summary>
		private static Texture2D CropWindow(Texture2D screen, Window window)
		{
			var panel = window.panel;
			var logicalWidth = panel.visualTree.layout.width; // 論理幅
			// Converts logical units to screenshot pixels: a 2560 px screen over a 1280-unit panel
			// gives 2, so xMin 100 becomes pixel 200.
			var scale = logicalWidth > 1f ? screen.width / logicalWidth : 1f;
			var wb = window.worldBound;
			var x = Mathf.Clamp(Mathf.RoundToInt(wb.xMin * scale), 0, screen.width - 1);
			var top = Mathf.Clamp(Mathf.RoundToInt(wb.yMin * scale), 0, screen.height - 1);
			var w = Mathf.Clamp(Mathf.RoundToInt(wb.width * scale), 1, screen.width - x);
			var h = Mathf.Clamp(Mathf.RoundToInt(wb.height * scale), 1, screen.height - top);
			// A window squeezed to 2 px or less by the clamps is treated as off screen and
			// skipped.
			if (w <= 2 || h <= 2)
			{
				return null;
			}

			// Example: height 1440, top 200, h 300 gives y = 940 as the bottom row of the crop.
			var y = screen.height - (top + h); // スクリーンショットは左下原点
			var pixels = screen.GetPixels(x, y, w, h);
			var result = new Texture2D(w, h, TextureFormat.RGBA32, false);
			result.SetPixels(pixels);
			result.Apply();
			return result;
		}

		private static void SavePng(Texture2D tex, string path)
		{
			// Overwrites any existing file with the same name.
			File.WriteAllBytes(path, tex.EncodeToPNG());
		}
	}
}
