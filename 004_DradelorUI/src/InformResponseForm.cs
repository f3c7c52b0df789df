/*
 * A WinForms dialog behind IInformResponseView. Every Inform method fills the same labels and
 * button row through Prompt and shows the form modally, and the caller reads CurrenUserChoise once
 * the call returns. When called from another thread, Prompt reruns itself on the thread of the
 * first open form and waits there, so the caller blocks until the user answers. The same instance
 * serves every prompt: each one clears the old buttons and resets the choice.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Dradelor.Utils;

namespace Dradelor.UI
{
    /// <summary>
    /// A modal prompt. It is shown on the main window's thread, whichever thread asks; closing it
    /// counts as Exit.
    /// </summary>
    public class InformResponseForm : Form, IInformResponseView
    {
        private readonly Label headerLbl = new Label { Location = new Point(12, 12), Size = new Size(400, 24), Font = new Font("Microsoft Sans Serif", 12F) };
        private readonly Label infoLbl = new Label { Location = new Point(12, 44), Size = new Size(400, 80) };
        private readonly LinkLabel linkLbl = new LinkLabel { Location = new Point(12, 128), Size = new Size(400, 20) };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };

        public InformResponseForm()
        {
            ClientSize = new Size(424, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Controls.AddRange(new Control[] { headerLbl, infoLbl, linkLbl, buttons });
            // Process.Start hands the link text to the shell, so a URL opens in the default
            // browser.
            linkLbl.LinkClicked += (sender, e) => Process.Start(linkLbl.Text);
        }

        /// <summary>
        /// Stays Exit until a button sets it, so closing the window from its title bar reports
        /// Exit.
        /// </summary>
        public UserChoises CurrenUserChoise { get; private set; }

        public void InformAndExitRetry(string headerMsg, string infoMsg)
        {
            Prompt(headerMsg, infoMsg, null, UserChoises.Retry);
        }

        public void InformAndClose(string headerMsg, string infoMsg)
        {
            Prompt(headerMsg, infoMsg, null, UserChoises.Retry);
        }

        public void InformAndExitRetryClickable(string headerMsg, string infoMsg, string link)
        {
            Prompt(headerMsg, infoMsg, link, UserChoises.Retry);
        }

        public void InformAndExitExport(string headerMsg, string infoMsg)
        {
            Prompt(headerMsg, infoMsg, null, UserChoises.ExportAndProceed);
        }

        public void InformAndExit(string headerMsg, string infoMsg)
        {
            Prompt(headerMsg, infoMsg, null);
        }

        /// <summary>
        /// Shows Exit (or Close, where closing the window is the way out) and the given choices.
        /// </summary>
        private void Prompt(string headerMsg, string infoMsg, string link, params UserChoises[] choices)
        {
            // The first form in OpenForms is taken as the main window. When no form is open it is
            // null, and the dialog is then shown with no owner.
            var mainForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            // Invoke waits until the nested Prompt has run, so the choice is already set when this
            // call returns. The mainForm != this test keeps the form from marshalling to itself
            // when it is the first open form.
            if (mainForm != null && mainForm != this && mainForm.InvokeRequired)
            {
                mainForm.Invoke((MethodInvoker)(() => Prompt(headerMsg, infoMsg, link, choices)));
                return;
            }

            Text = headerMsg;
            headerLbl.Text = headerMsg;
            infoLbl.Text = infoMsg;
            linkLbl.Text = link ?? string.Empty;
            linkLbl.Visible = !string.IsNullOrEmpty(link);
            buttons.Controls.Clear();
            // The choice is reset to Exit so that the answer to an earlier prompt on this reused
            // form does not carry over.
            CurrenUserChoise = UserChoises.Exit;
            AddButton("Exit", UserChoises.Exit);
            foreach (var choice in choices)
            {
                // ExportAndProceed is shown as "Export", and every other choice as its enum name;
                // for example, Retry shows "Retry".
                AddButton(choice == UserChoises.ExportAndProceed ? "Export" : choice.ToString(), choice);
            }
            // The form is given no owner when it is the first open form, because WinForms refuses
            // a form as its own owner.
            ShowDialog(mainForm != this ? mainForm : null);
        }

        private void AddButton(string text, UserChoises choice)
        {
            var button = new Button { Text = text, Width = 90 };
            button.Click += (sender, e) =>
            {
                CurrenUserChoise = choice;
                // Closing a form shown with ShowDialog hides it without disposing it, which is why
                // the same instance can be prompted again.
                Close();
            };
            // The panel lays out right to left, so Exit, which is added first, sits on the far
            // right, and Retry or Export sits to its left.
            buttons.Controls.Add(button);
        }
    }
}
