/*
 * Shows a modal dialog that works like MessageBox.Show but takes the button captions from the
 * caller. The buttons value fixes which DialogResult each button returns, the label and button row
 * sit in panels that size to their content, and ShowDialog returns the result of the button
 * clicked.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BELROREN.FENREREN.Book.Winform.Utils
{
    /// <summary>
    /// 按钮文字可自定义的消息框
    /// </summary>
    public static class MessageBoxEx
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, string[] buttonTexts)
        {
            DialogResult[] results;
            // OK and any unlisted value fall to the default single OK button; the other cases
            // follow MessageBox's button order.
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: results = new[] { DialogResult.OK, DialogResult.Cancel }; break;
                case MessageBoxButtons.YesNo: results = new[] { DialogResult.Yes, DialogResult.No }; break;
                case MessageBoxButtons.YesNoCancel: results = new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; break;
                case MessageBoxButtons.RetryCancel: results = new[] { DialogResult.Retry, DialogResult.Cancel }; break;
                case MessageBoxButtons.AbortRetryIgnore: results = new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; break;
                default: results = new[] { DialogResult.OK }; break;
            }

            using (var form = new Form { Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12) })
            {
                var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
                var buttonPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                panel.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(3, 3, 3, 12) });
                for (int i = 0; i < results.Length; i++)
                {
                    // Captions match results by position; a shorter array leaves later buttons
                    // labelled with the result name, e.g. YesNoCancel with two captions labels the
                    // third Cancel.
                    buttonPanel.Controls.Add(new Button { Text = i < buttonTexts.Length ? buttonTexts[i] : results[i].ToString(), DialogResult = results[i], AutoSize = true, MinimumSize = new Size(100, 30) });
                }
                panel.Controls.Add(buttonPanel);
                form.Controls.Add(panel);
                form.AcceptButton = (IButtonControl)buttonPanel.Controls[0];
                // A button with a DialogResult closes the modal form with that result; closing
                // from the title bar gives Cancel.
                return form.ShowDialog();
            }
        }
    }
}
