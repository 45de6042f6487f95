/*
 * Stand-in for the host's window: the upload window fills its client area above a 50-pixel bar
 * with the host's buttons, the progress text and the progress bar.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using COMClasse;
using GalviVo;

namespace EDCHost
{
    public class HostForm : Form
    {
        public readonly HostSite HostSite;
        private readonly CGalviVo m_sender;
        private readonly FlowLayoutPanel m_bar = new FlowLayoutPanel();
        private readonly Label m_progressText = new Label();
        private readonly ProgressBar m_progress = new ProgressBar();

        public HostForm(CGalviVo sender)
        {
            m_sender = sender;
            Text = "Easy Document Creator";
            ClientSize = new Size(800, 600);
            StartPosition = FormStartPosition.Manual;
            Location = Point.Empty;
            m_bar.Dock = DockStyle.Bottom;
            m_bar.Height = 50;
            AddButton(CGalviVo.EDCID_BASE_FUNC1, "Stop");
            AddButton(CGalviVo.EDCID_BASE_FUNC2, "Back");
            AddButton(CGalviVo.EDCID_BASE_FUNC3, "Upload");
            AddButton(CGalviVo.EDCID_BASE_HELP, "Help");
            m_progressText.AutoSize = true;
            m_bar.Controls.Add(m_progressText);
            m_bar.Controls.Add(m_progress);
            Controls.Add(m_bar);

            HostSite = new HostSite(this);
            HostSite.Updated += () => OnUiThread(UpdateBar);
            HostSite.Changed += (property, value) =>
            {
                if (property == CGalviVo.EDCPR_BASE_SCALE)
                    OnUiThread(() => m_progress.Value = Math.Min(100, Convert.ToInt32(value)));
            };
        }

        private void AddButton(uint cmdID, string label)
        {
            Button button = new Button { Text = label, Tag = cmdID, AutoSize = true };
            button.Click += (s, e) =>
            {
                Guid group = Guid.Empty;
                m_sender.Exec(ref group, cmdID, 0, IntPtr.Zero, IntPtr.Zero);
                UpdateBar();
            };
            m_bar.Controls.Add(button);
        }

        private void OnUiThread(Action action)
        {
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        /// <summary>
        /// Labels and enables the buttons, and shows the progress text, from QueryStatus.
        /// </summary>
        public void UpdateBar()
        {
            uint flags;
            string text;
            foreach (Control control in m_bar.Controls)
            {
                if (!(control.Tag is uint))
                    continue;
                Program.QueryStatus(m_sender, (uint)control.Tag, OLECMDTEXTF.OLECMDTEXTF_NAME, 128, out flags, out text);
                if (!string.IsNullOrEmpty(text))
                    control.Text = text;
                control.Enabled = (flags & OLECMDF.OLECMDF_ENABLED) != 0;
                control.Visible = (flags & OLECMDF.OLECMDF_INVISIBLE) == 0;
            }
            Program.QueryStatus(m_sender, CGalviVo.EDCID_BASE_PROGR, OLECMDTEXTF.OLECMDTEXTF_NAME, 128, out flags, out text);
            m_progressText.Text = text;
            m_progressText.Visible = m_progress.Visible = (flags & OLECMDF.OLECMDF_INVISIBLE) == 0;
        }
    }
}
