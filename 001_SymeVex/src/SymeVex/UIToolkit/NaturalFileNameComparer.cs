/*
 * Orders file names case-insensitively, reading each run of digits as a whole number so "2.mp4"
 * precedes "10.mp4". Separate indexes walk the two strings because digit runs of different lengths
 * advance them by different amounts.
 */
using System.Collections.Generic;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// ファイル名の自然順比較。数字の並びは数値として扱う（"2.mp4" が "10.mp4" の前に来る）。
    /// </summary>
    internal sealed class NaturalFileNameComparer : IComparer<string>
    {
        public static readonly NaturalFileNameComparer Instance = new NaturalFileNameComparer();

        public int Compare(string x, string y)
        {
            // Null sorts before any string; two nulls or the same reference compare equal.
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                char cx = x[i];
                char cy = y[j];

                if (char.IsDigit(cx) && char.IsDigit(cy))
                {
                    int start1 = i, start2 = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;

                    // 先頭のゼロを除いた桁数で比較し、長いほうを大きい数とする
                    int d1 = start1;
                    while (d1 < i - 1 && x[d1] == '0') d1++;
                    int d2 = start2;
                    while (d2 < j - 1 && y[d2] == '0') d2++;

                    int len1 = i - d1;
                    int len2 = j - d2;
                    // With leading zeros dropped, a longer run is larger: "10" beats "9" on length
                    // alone, and runs of equal length fall through to a digit-by-digit comparison.
                    if (len1 != len2) return len1.CompareTo(len2);

                    for (int k = 0; k < len1; k++)
                    {
                        char a = x[d1 + k];
                        char b = y[d2 + k];
                        if (a != b) return a.CompareTo(b);
                    }

                    // 先頭ゼロだけ違う（"01" と "1"）場合は、桁の並びが長い（ゼロの多い）ほうを大きく扱う
                    int zeros1 = i - start1;
                    int zeros2 = j - start2;
                    if (zeros1 != zeros2) return zeros1.CompareTo(zeros2);
                }
                else
                {
                    // Other characters compare by their invariant upper-case form, so "a" and "A"
                    // tie.
                    char a = char.ToUpperInvariant(cx);
                    char b = char.ToUpperInvariant(cy);
                    if (a != b) return a.CompareTo(b);
                    i++;
                    j++;
                }
            }

            // When one string runs out, the one with fewer remaining characters sorts first:
            // "clip" precedes "clip2".
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
