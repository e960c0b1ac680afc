/*
 * Shows a fixed-size, centered window with a single wait label and no control box, so the user
 * cannot close it from its title bar; WaitMode only stores the number passed in.
 */
using System.Windows.Forms;

namespace OPCClient
{
    /// <summary>
    /// "Please wait" window shown while a long operation runs.
    /// </summary>
    public class FormWait : Form
    {
        public int WaitMode;

        public FormWait(int pWaitMode)
        {
            WaitMode = pWaitMode;
            Text = "OPCClient";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            Width = 300;
            Height = 100;
            Label LWait = new Label();
            LWait.Text = "Подождите...";
            LWait.Dock = DockStyle.Fill;
            LWait.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            Controls.Add(LWait);
        }
    }
}
