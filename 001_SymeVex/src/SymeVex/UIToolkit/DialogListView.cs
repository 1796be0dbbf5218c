/*
 * Builds a vertical list of UI Toolkit labels for use inside a confirmation dialog, with every
 * part tagged by a dialog-list__ USS class so that a style sheet sets its look. Headings and rows
 * appear in the order they are added, and each row holds a text column (title and optional note)
 * followed by an optional value label.
 */
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 確認ダイアログ用の項目リスト。
    /// 見出しと項目（タイトル、その直下の補足、右端の値）を縦に重ねて表示する。
    /// </summary>
    public class DialogListView : VisualElement
    {
        /// <summary>リスト内の見出し（何のリストかを示す小見出し）。</summary>
        public void AddHeading(string text)
        {
            Label heading = new Label(text);
            heading.AddToClassList("dialog-list__heading");
            // childCount counts the headings and rows already added, so only a heading added to an
            // empty list gets the --first modifier.
            if (childCount == 0)
            {
                heading.AddToClassList("dialog-list__heading--first");
            }
            Add(heading);
        }

        /// <summary>各項目（タイトル・補足・値）を表示</summary>
        public void AddRow(string title, string value = null, string note = null)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("dialog-list__row");
            // The row is attached before its children are built, and the order of the Add calls
            // below decides the on-screen order: the text column first, then the value.
            Add(row);

            // タイトルと補足は行の左に並べ、補足をタイトルの真下へ置く
            VisualElement texts = new VisualElement();
            texts.AddToClassList("dialog-list__texts");
            row.Add(texts);

            Label titleLabel = new Label(title);
            titleLabel.AddToClassList("dialog-list__title");
            texts.Add(titleLabel);

            // A null or empty note or value adds no label at all, so a row built from a title
            // alone holds just the text column.
            if (!string.IsNullOrEmpty(note))
            {
                Label noteLabel = new Label(note);
                noteLabel.AddToClassList("dialog-list__note");
                texts.Add(noteLabel);
            }

            // 値は右端に置く
            if (!string.IsNullOrEmpty(value))
            {
                Label valueLabel = new Label(value);
                valueLabel.AddToClassList("dialog-list__value");
                row.Add(valueLabel);
            }
        }
    }
}
