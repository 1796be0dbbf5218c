/*
 * Draws hot-cue ticks and loop-range markers over its parent, using positions normalized to 0..1
 * across the element's width. The setters store the values and ask for a repaint only when
 * something changes. OnGenerate draws the loop first, so the cue ticks are painted on top of it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
	/// <summary>
	/// ホットキュー位置とループ範囲のマーカーを描画するオーバーレイ。
	/// 位置はすべて 0..1 の正規化値で指定する。
	/// </summary>
	public sealed class CuePointOverlay : VisualElement
	{
		/// <summary>ホットキューの最大数（仕様: ch0-7 → A-H）</summary>
		public const int HotCueCount = 8;

		/// <summary>A-H キュー点の表示色（ch0-7 → A-H）</summary>
		public static readonly Color[] HotCueColors =
		{
			new Color(1f, 0.30f, 0.30f), // A: 赤
			new Color(1f, 0.60f, 0.20f), // B: オレンジ
			new Color(1f, 1.00f, 0.30f), // C: 黄
			new Color(0.30f, 1f, 0.30f), // D: 緑
			new Color(0.30f, 0.80f, 1f), // E: シアン
			new Color(0.40f, 0.40f, 1f), // F: 青
			new Color(0.80f, 0.40f, 1f), // G: 紫
			new Color(1f, 0.40f, 0.80f), // H: ピンク
		};

		/// <summary>各キュー点のラベル（A-H）</summary>
		public static readonly string[] HotCueLabels = { "A", "B", "C", "D", "E", "F", "G", "H" };

		private const float CueTickTopRatio = 0.55f; // キュー点は上端から55%以降に描画
		private const float CueTickWidth = 2f; // キュー点縦線の太さ(px)
		private const float LoopEdgeWidth = 1.5f; // ループ点エッジ線の太さ(px)

		private static readonly Color LoopFillColor = new Color(0.95f, 0.75f, 0.20f, 0.16f);
		private static readonly Color LoopEdgeColor = new Color(0.95f, 0.75f, 0.20f, 0.85f);

		/// <summary>
		/// -1 marks a cue as unset; OnGenerate skips negative entries.
		/// </summary>
		private readonly float[] hotCuePositions = new float[HotCueCount];
		private Vector2 loopRange = new Vector2(-1f, -1f); // x=開始、y=終了(-1=未設定)

		public CuePointOverlay()
		{
			// Absolute position with zero insets stretches the overlay over its parent's whole
			// area.
			style.position = Position.Absolute;
			style.left = 0f;
			style.right = 0f;
			style.top = 0f;
			style.bottom = 0f;
			// Pointer events pass through to the element underneath.
			pickingMode = PickingMode.Ignore;

			for (var i = 0; i < HotCueCount; i++)
			{
				hotCuePositions[i] = -1f;
			}

			generateVisualContent += OnGenerate;
		}

		/// <summary>ホットキューの再生位置(正規化 0..1)をセットする。-1 は未設定。</summary>
		public void SetHotCue(int index, float position)
		{
			// Out-of-range indices are ignored silently instead of throwing.
			if (index < 0 || index >= HotCueCount)
			{
				return;
			}

			// Skips the repaint when the value has not really changed; passing -1 hides that cue.
			if (Mathf.Approximately(hotCuePositions[index], position))
			{
				return;
			}

			hotCuePositions[index] = position;
			MarkDirtyRepaint();
		}

		/// <summary>すべてのキュー点を未設定に戻す。</summary>
		public void ClearHotCues()
		{
			for (var i = 0; i < HotCueCount; i++)
			{
				hotCuePositions[i] = -1f;
			}

			MarkDirtyRepaint();
		}

		/// <summary>ループ範囲を設定する。</summary>
		public void SetLoopRange(Vector2 range)
		{
			// Unity's Vector2 equality is approximate, so tiny changes do not trigger a repaint.
			if (loopRange == range)
			{
				return;
			}

			loopRange = range;
			MarkDirtyRepaint();
		}

		private void OnGenerate(MeshGenerationContext ctx)
		{
			var rect = contentRect;
			// Nothing is drawn until layout gives the element more than 1 pixel in each direction.
			if (rect.width <= 1f || rect.height <= 1f)
			{
				return;
			}

			var painter = ctx.painter2D;

			// ループ範囲: 未確定(x のみ)はエッジ線、確定(x,y)は塗りつぶし＋両端線
			if (loopRange.x >= 0f && loopRange.y < 0f)
			{
				var startX = rect.x + rect.width * Mathf.Clamp01(loopRange.x);
				// Short horizontal flag at the start edge, capped at 6 px: width 300 gives min(6,
				// 30) = 6, and width 40 gives 4.
				var foldX = Mathf.Min(6f, rect.width * 0.1f);
				painter.strokeColor = LoopEdgeColor;
				painter.lineWidth = LoopEdgeWidth;
				painter.BeginPath();
				painter.MoveTo(new Vector2(startX, rect.y));
				painter.LineTo(new Vector2(startX, rect.yMax));
				painter.Stroke();
				painter.BeginPath();
				// Offset by half the 1.5 px stroke so the flag stays inside the top edge.
				painter.MoveTo(new Vector2(startX, rect.y + 0.75f));
				painter.LineTo(new Vector2(startX + foldX, rect.y + 0.75f));
				painter.Stroke();
			}

			// A range with y <= x but y >= 0 matches neither branch and draws nothing.
			if (loopRange.x >= 0f && loopRange.y > loopRange.x)
			{
				var startX = rect.x + rect.width * Mathf.Clamp01(loopRange.x);
				var endX = rect.x + rect.width * Mathf.Clamp01(loopRange.y);
				painter.fillColor = LoopFillColor;
				painter.BeginPath();
				painter.MoveTo(new Vector2(startX, rect.y));
				painter.LineTo(new Vector2(endX, rect.y));
				painter.LineTo(new Vector2(endX, rect.yMax));
				painter.LineTo(new Vector2(startX, rect.yMax));
				painter.ClosePath();
				painter.Fill();

				painter.strokeColor = LoopEdgeColor;
				painter.lineWidth = LoopEdgeWidth;
				painter.BeginPath();
				painter.MoveTo(new Vector2(startX, rect.y));
				painter.LineTo(new Vector2(startX, rect.yMax));
				painter.Stroke();
				painter.BeginPath();
				painter.MoveTo(new Vector2(endX, rect.y));
				painter.LineTo(new Vector2(endX, rect.yMax));
				painter.Stroke();
			}

			// ホットキュー位置マーカー(色付きの縦線)
			var cueTop = rect.y + rect.height * CueTickTopRatio;
			for (var i = 0; i < HotCueCount; i++)
			{
				var pos = hotCuePositions[i];
				if (pos < 0f)
				{
					continue;
				}

				// Clamp01 keeps out-of-range positions at the edges; each tick is a filled 2 px
				// rectangle from cueX - 1 to cueX + 1.
				var cueX = rect.x + rect.width * Mathf.Clamp01(pos);
				painter.fillColor = HotCueColors[i];
				painter.BeginPath();
				painter.MoveTo(new Vector2(cueX - CueTickWidth * 0.5f, cueTop));
				painter.LineTo(new Vector2(cueX + CueTickWidth * 0.5f, cueTop));
				painter.LineTo(new Vector2(cueX + CueTickWidth * 0.5f, rect.yMax));
				painter.LineTo(new Vector2(cueX - CueTickWidth * 0.5f, rect.yMax));
				painter.ClosePath();
				painter.Fill();
			}
		}
	}
}
