using System;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// Network trace window: one line per HiQnet message sent or received (direction, name, length,
	/// addresses), the selected message's header and bytes below, and free text lines.
	/// </summary>
	public class IQTrace : Form
	{
		public enum IQDirection
		{
			SEND,
			RECEIVE
		}

		public class IQTraceMessageItem
		{
			public IQDirection _Dir;
			public string _sMessageName;
			public uint _nLength;
			public IQNetAddress _From;
			public IQNetAddress _To;
			public IQNetHeader _frameHeader;
			public string _sMessageData;
			public string _sFrameData;
		}

		private ListView _messages;
		private TextBox _details;

		public IQTrace()
		{
			Text = "HiQnet Trace";
			Width = 800;
			Height = 600;

			_messages = new ListView();
			_messages.View = View.Details;
			_messages.FullRowSelect = true;
			_messages.Dock = DockStyle.Fill;
			_messages.Columns.Add("Dir", 60);
			_messages.Columns.Add("Message", 200);
			_messages.Columns.Add("Length", 60);
			_messages.Columns.Add("From", 150);
			_messages.Columns.Add("To", 150);
			_messages.SelectedIndexChanged += new EventHandler(_messages_SelectedIndexChanged);

			_details = new TextBox();
			_details.Multiline = true;
			_details.ReadOnly = true;
			_details.ScrollBars = ScrollBars.Both;
			_details.Dock = DockStyle.Bottom;
			_details.Height = 200;

			Controls.Add(_messages);
			Controls.Add(_details);
		}

		public void AddMessageItem(IQTraceMessageItem item)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action<IQTraceMessageItem>(AddMessageItem), item);
				return;
			}
			ListViewItem lvi = new ListViewItem(new string[] { item._Dir.ToString(), item._sMessageName,
				item._nLength.ToString(), Convert.ToString(item._From), Convert.ToString(item._To) });
			lvi.Tag = item;
			_messages.Items.Add(lvi);
		}

		public void AddString(string s)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action<string>(AddString), s);
				return;
			}
			_messages.Items.Add(new ListViewItem(new string[] { "", s }));
		}

		private void _messages_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_messages.SelectedItems.Count == 0)
				return;
			IQTraceMessageItem item = _messages.SelectedItems[0].Tag as IQTraceMessageItem;
			if (item != null)
			{
				_details.Text = item._sMessageData + "\r\n" + item._sFrameData;
			}
			else
			{
				_details.Text = _messages.SelectedItems[0].SubItems[1].Text;
			}
		}
	}
}
