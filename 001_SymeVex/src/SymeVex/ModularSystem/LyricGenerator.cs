using System.Collections.Generic;
using System.IO;
using System.Text;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    /// <summary>
    /// Lyric lines for LyricModule: reads them from a CSV file (first field of each non-empty
    /// row) and, on Next/Previous, shows one line through a copy of the TextAnimator template:
    /// fade in, the chosen text animation, fade out, then the copy is destroyed.
    /// </summary>
    public class LyricGenerator : MonoBehaviour
    {
        [SerializeField] private TextAnimator textAnimatorTemplate;
        [SerializeField] private Transform lyricParent;

        private readonly List<string> lyrics = new List<string>();
        // -1 before the first line, so Next shows line 0.
        private int index = -1;

        private Color color = Color.white;
        private float fadeInDuration = 0.5f;
        private float fadeOutDuration = 0.5f;
        private float animationDuration = 0.5f;
        private Vector2 size = Vector2.one;
        private Vector2 position = Vector2.zero;
        private int animationIndex;

        /// <summary>
        /// Loads the lines of the CSV at the path; an empty or missing path leaves no lines.
        /// </summary>
        public void Init(string csvPath)
        {
            lyrics.Clear();
            index = -1;
            if (string.IsNullOrEmpty(csvPath) || !File.Exists(csvPath)) return;
            foreach (var row in File.ReadAllLines(csvPath))
            {
                if (string.IsNullOrWhiteSpace(row)) continue;
                lyrics.Add(FirstField(row));
            }
        }

        // The first CSV field of a row; a quoted field may hold commas and "" for a quote.
        static string FirstField(string row)
        {
            if (!row.StartsWith("\""))
            {
                int comma = row.IndexOf(',');
                return (comma < 0 ? row : row.Substring(0, comma)).Trim();
            }
            var field = new StringBuilder();
            for (int i = 1; i < row.Length; i++)
            {
                if (row[i] != '"') { field.Append(row[i]); continue; }
                if (i + 1 < row.Length && row[i + 1] == '"') { field.Append('"'); i++; continue; }
                break;
            }
            return field.ToString();
        }

        public void SetColor(Color value) => color = value;
        public void SetFadeInDuration(float value) => fadeInDuration = value;
        public void SetFadeOutDuration(float value) => fadeOutDuration = value;
        public void SetAnimationDuration(float value) => animationDuration = value;
        public void SetSize(float x, float y) => size = new Vector2(x, y);
        public void SetPosition(float x, float y) => position = new Vector2(x, y);
        public void SetAnimationIndex(int value) => animationIndex = value;

        /// <summary>
        /// Shows the next line; past the last line nothing more is shown.
        /// </summary>
        public void ShowNextLyric()
        {
            if (index + 1 >= lyrics.Count) return;
            index++;
            ShowLyric(lyrics[index]).Forget();
        }

        /// <summary>
        /// Shows the line before the current one; before the first line nothing is shown.
        /// </summary>
        public void ShowPreviousLyric()
        {
            if (index - 1 < 0) return;
            index--;
            ShowLyric(lyrics[index]).Forget();
        }

        public void ResetIndex()
        {
            index = -1;
        }

        private async UniTaskVoid ShowLyric(string lyric)
        {
            if (textAnimatorTemplate == null) return;
            var animator = Instantiate(textAnimatorTemplate, lyricParent != null ? lyricParent : transform);
            animator.gameObject.SetActive(true);
            animator.Init(lyric);
            animator.SetColor(color);
            animator.SetSize(size.x, size.y);
            animator.SetPosition(position.x, position.y);
            await animator.ShowText(fadeInDuration);
            await animator.AnimateText(animationDuration, fadeOutDuration, animationIndex);
            if (animator != null) Destroy(animator.gameObject);
        }
    }
}
