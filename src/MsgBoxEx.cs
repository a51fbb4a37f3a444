/*
 * Shows a message box owned by the given window and returns the button the user chose.
 */
using System.Windows.Forms;

namespace Bison
{
    public static class MsgBoxEx
    {
        // オーナーウィンドウの上にメッセージボックスを表示し、ユーザーの応答を返す
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
