// Stand-in for the Unity engine (Font): the OS font list comes from the machine's font configuration through
// SkiaSharp.
using System.Linq;
using SkiaSharp;

namespace UnityEngine
{
    public sealed partial class Font
    {
        public static string[] GetOSInstalledFontNames() =>
            SKFontManager.Default.GetFontFamilies().Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n).ToArray();
    }
}
