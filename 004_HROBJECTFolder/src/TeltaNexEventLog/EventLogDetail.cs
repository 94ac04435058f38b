using System;
using System.Drawing;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// Shows one event of the log, a field to a line.
    /// </summary>
    public class EventLogDetail : Form
    {
        public EventLogDetail(string text)
        {
            TextBox detail = new TextBox();
            detail.Multiline = true;
            detail.ReadOnly = true;
            detail.ScrollBars = ScrollBars.Both;
            detail.Font = new Font(FontFamily.GenericMonospace, 9F);
            detail.Dock = DockStyle.Fill;
            // Fields are separated by "\r"; the multiline box needs Environment.NewLine to break
            // lines.
            detail.Text = text.Replace("\r", Environment.NewLine);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Dock = DockStyle.Bottom;

            Text = "Event Details";
            ClientSize = new Size(480, 260);
            Controls.Add(detail);
            Controls.Add(ok);
            AcceptButton = ok;
            // OK is both accept and cancel button, so Enter and Esc both close with OK.
            CancelButton = ok;
        }
    }
}
