/*
 * Stores glyph outline data as a Unity asset: per-codepoint advance and path strings, a fallback
 * glyph, and size and line-height metrics.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
	public class BundledGlyphOutlines : ScriptableObject
	{
		[System.Serializable]
		public struct Glyph
		{
			public int codepoint;
			public float advance;
			public string path;
		}

		public float unitsPerSize;
		public float lineHeight;
		public Glyph missing;
		public List<Glyph> glyphs = new List<Glyph>();
	}
}
