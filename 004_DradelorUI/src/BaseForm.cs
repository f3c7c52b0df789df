using System.Drawing;
using System.Windows.Forms;

namespace Dradelor.UI
{
    /// <summary>
    /// The client's window layout: a header, an information text, a hidden technical text, a wait
    /// indicator and the Exit button, which starts disabled.
    /// </summary>
    public class BaseForm : Form
    {
        protected Button ExitBtn;
        protected Label HeaderLbl;
        protected Label InfoLbl;
        protected Label lblTechInfo;
        protected PictureBox WaitPictureBox;

        public BaseForm()
        {
            ExitBtn = new Button { Name = "ExitBtn", Text = "Exit", Enabled = false };
            HeaderLbl = new Label { Name = "HeaderLbl", Location = new Point(12, 20), Size = new Size(570, 40), Font = new Font("Microsoft Sans Serif", 14.25F) };
            InfoLbl = new Label { Name = "InfoLbl", Location = new Point(250, 112), Size = new Size(332, 117) };
            lblTechInfo = new Label { Name = "lblTechInfo" };
            WaitPictureBox = new PictureBox { Name = "WaitPictureBox", Visible = false };
            Controls.AddRange(new Control[] { ExitBtn, HeaderLbl, InfoLbl, lblTechInfo, WaitPictureBox });
        }
    }
}
