/*
 * Asks for a folder in a reused modal dialog. The user types a path in the text box or fills it
 * from a FolderBrowserDialog. LocateDirectory blocks until the dialog closes and leaves the answer
 * in Directory. As in InformResponseForm, a call from another thread is rerun on the thread of the
 * first open form.
 */
using System.Drawing;
using System.Windows.Forms;
using Dradelor.Utils;

namespace Dradelor.UI
{
    /// <summary>
    /// Asks the user for a folder, typed or browsed, on the main window's thread.
    /// </summary>
    public class LocateDirectoryForm : Form, ILocateDirectoryView
    {
        private readonly TextBox pathBox = new TextBox { Location = new Point(12, 40), Size = new Size(300, 20) };

        public LocateDirectoryForm()
        {
            Text = "Locate directory";
            ClientSize = new Size(424, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            var browse = new Button { Text = "Browse...", Location = new Point(320, 38), Width = 90 };
            // A button with a DialogResult closes the modal form with that result. AcceptButton
            // and CancelButton below make Enter and Escape act like OK and Cancel.
            var ok = new Button { Text = "OK", Location = new Point(224, 75), Width = 90, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Location = new Point(320, 75), Width = 90, DialogResult = DialogResult.Cancel };
            browse.Click += (sender, e) =>
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // The box keeps its text from the last call. Browsing replaces it only
                        // when the user confirms a folder.
                        pathBox.Text = dlg.SelectedPath;
                    }
                }
            };
            Controls.AddRange(new Control[] { new Label { Text = "Please locate the device's drive", Location = new Point(12, 12), AutoSize = true }, pathBox, browse, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string Directory { get; private set; }

        public void LocateDirectory()
        {
            var mainForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (mainForm != null && mainForm != this && mainForm.InvokeRequired)
            {
                // Invoke waits for the nested call, so Directory is already set when the outer
                // call returns.
                mainForm.Invoke((MethodInvoker)LocateDirectory);
                return;
            }
            // OK returns the text as typed, with no check that it is non-empty or that the folder
            // exists. Cancel, Escape or closing the window gives an empty string.
            Directory = ShowDialog(mainForm != this ? mainForm : null) == DialogResult.OK ? pathBox.Text : string.Empty;
        }
    }
}
