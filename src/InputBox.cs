/*
 * Builds a modal one-line text dialog in code and returns the trimmed text on OK, null otherwise.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ProjectorCast {
    /// <summary>输入一行文字的小对话框；取消时返回 null。</summary>
    static class InputBox {
        public static string Show(IWin32Window owner, string title, string prompt, string defaultText) {
            // The using block disposes the form and its controls once ShowDialog has returned and
            // the text is read.
            using (Form f = new Form {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(400, 130), Font = new Font(L.FontName, 9F)
            }) {
                Label lbl = new Label { Text = prompt, Location = new Point(12, 10), Size = new Size(376, 40) };
                TextBox box = new TextBox { Text = defaultText, Location = new Point(12, 54), Size = new Size(376, 24) };
                Button ok = new Button { Text = L.T("确定", "OK"), DialogResult = DialogResult.OK, Location = new Point(212, 90), Size = new Size(84, 30) };
                Button cancel = new Button { Text = L.T("取消", "Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(304, 90), Size = new Size(84, 30) };
                f.Controls.AddRange(new Control[] { lbl, box, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // Whitespace-only input returns "" rather than null; closing with the title-bar
                // button counts as cancel and gives null.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }
    }
}
