using System;
using System.Drawing;
using System.Windows.Forms;

namespace DraroLio
{
    internal class WaitForm : Form
    {
        private readonly Timer ceas = new Timer { Interval = 100 };
        private volatile bool inchide = false;

        public WaitForm()
        {
            Text = "Asteptati";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(260, 60);
            Controls.Add(new Label
            {
                Text = "Va rugam asteptati...",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            });
            ceas.Tick += (s, e) =>
            {
                if (inchide)
                    Dispose();
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ceas.Start();
        }

        // Start si Login o inchid cu Dispose din firul ferestrei urmatoare. Sub Windows Dispose din alt fir ii trimite
        // WM_CLOSE; sub Mono ar ramane pe ecran, asa ca ceasul ei o inchide in firul ei.
        protected override void Dispose(bool disposing)
        {
            if (disposing && IsHandleCreated && InvokeRequired)
            {
                inchide = true;
                return;
            }
            if (disposing)
                ceas.Dispose();
            base.Dispose(disposing);
        }
    }
}
