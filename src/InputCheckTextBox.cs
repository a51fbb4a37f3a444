/*
 * Keeps the box's text within MaxByteLength bytes of code page 932 by trimming only the newly
 * inserted characters. It remembers the last text that fit and isolates the changed middle by
 * comparing prefix and suffix. It then keeps as many leading characters of that middle as fit.
 * Writing Text back re-enters OnTextChanged, so listeners get TextChanged from that re-entry.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace Bison
{
    // 入力できる長さをShift_JISのバイト数（半角1、全角2）で制限するテキストボックス
    public class InputCheckTextBox : TextBox
    {
        private static readonly Encoding SJIS = Encoding.GetEncoding(932);

        // 最後に受け付けた文字列
        private string acceptedText = "";

        /// <summary>
        /// Defaults to 0, so until it is set any non-empty text is over the limit.
        /// </summary>
        public int MaxByteLength { get; set; }

        protected override void OnTextChanged(EventArgs e)
        {
            string text = this.Text;
            if (SJIS.GetByteCount(text) <= this.MaxByteLength)
            {
                this.acceptedText = text;
                base.OnTextChanged(e);
                return;
            }

            // 受け付けた文字列と先頭・末尾で一致しない部分を、入力または貼り付けられた文字列とみなす
            int head = 0;
            while (head < text.Length && head < this.acceptedText.Length && text[head] == this.acceptedText[head])
            {
                head++;
            }
            int tail = 0;
            // The bounds keep the matched suffix from overlapping the matched prefix in either
            // string.
            while (tail < text.Length - head && tail < this.acceptedText.Length - head &&
                text[text.Length - 1 - tail] == this.acceptedText[this.acceptedText.Length - 1 - tail])
            {
                tail++;
            }
            string before = text.Substring(0, head);
            string after = text.Substring(text.Length - tail);
            string input = text.Substring(head, text.Length - head - tail);

            // 入りきる文字までを受け付け、文字の途中では切らない
            int length = input.Length;
            // With MaxByteLength 20 and accepted text "abc", pasting nine 'グ' at the start gives
            // 21 bytes. Head is 0, tail is 3 and input is the nine 'グ', so length drops to 8,
            // giving 16+3 = 19 bytes.
            while (length > 0 && SJIS.GetByteCount(before + input.Substring(0, length) + after) > this.MaxByteLength)
            {
                length--;
            }
            this.Text = before + input.Substring(0, length) + after;
            // Assigning Text moves the caret, so it is put back right after the kept input (8 in
            // that example).
            this.SelectionStart = head + length;
        }
    }
}
