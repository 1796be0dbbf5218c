/*
 * Wraps creation of objects backed by the Skia native library, so a native library that cannot be
 * loaded disables those features instead of throwing. The first failure sets a static flag and
 * logs one error; from then on Guarded returns null without calling the factory. Exceptions other
 * than the three caught types pass through unchanged.
 */
using System;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>SkiaSharp のネイティブ (libSkiaSharp) が読めない環境での安全弁。
    /// 読み込みに失敗したら Debug.LogError を 1 回だけ出し、以後は null を返す。</summary>
    internal static class SkiaNative
    {
        private static bool missing;

        // 一度失敗したら true のまま
        public static bool Missing => missing;

        /// <summary>create を実行する。ネイティブの読み込みに失敗した場合・既に失敗済みの場合は null を返す。</summary>
        public static T Guarded<T>(Func<T> create) where T : class
        {
            if (missing)
            {
                return null;
            }

            try
            {
                return create();
            }
            // 静的 ctor で起きると TypeInitializationException になる
            catch (DllNotFoundException e)
            {
                Report(e);
                return null;
            }
            catch (EntryPointNotFoundException e)
            {
                Report(e);
                return null;
            }
            catch (TypeInitializationException e)
            {
                Report(e);
                return null;
            }
        }

        private static void Report(Exception e)
        {
            // Setting the flag before logging makes this the only error log, since later calls
            // return before trying again.
            missing = true;
            Debug.LogError("[Skia] Skia ネイティブを読めないため Text 3D / SVG Path / SVG Layer は使えない（以後このログは出さない）\n" + e);
        }
    }
}
