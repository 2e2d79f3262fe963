// Stand-in for the SOLIDWORKS eDrawings viewer control, a CAD viewer that can't be had here. It really reads each
// file it opens, in the background (the loading percentage is the share read so far), keeps the open documents,
// shows the active one's name and read-only flag, and has a toolbar that the full UI shows. It draws no model.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace eDrawings
{
	public class ViewerDocument
	{
		public string FileName;
		public bool ReadOnly;
		public volatile bool Loading = true;
		public volatile bool Success;
		public double Percentage;

		internal void Read()
		{
			try
			{
				using (var stream = File.OpenRead(FileName))
				{
					var buffer = new byte[65536];
					long read = 0;
					int count;
					while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						read += count;
						Percentage = 100.0 * read / stream.Length;
					}

					Percentage = 100;
					Success = true;
				}
			}
			catch (Exception)
			{
				// a file that can't be read fails to load
			}

			Loading = false;
		}
	}

	public class ViewerControl : UserControl
	{
		private readonly List<ViewerDocument> _documents = new List<ViewerDocument>();
		private readonly ToolStrip _toolbar = new ToolStrip();
		private readonly Label _title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
		private bool _fullUi = true;

		public ViewerControl()
		{
			_toolbar.Items.Add("Open");
			_toolbar.Items.Add("Zoom");
			_toolbar.Items.Add("Rotate");
			_toolbar.Items.Add("Measure");
			Controls.Add(_title);
			Controls.Add(_toolbar);
		}

		public bool FullUI
		{
			get => _fullUi;
			set => _toolbar.Visible = _fullUi = value;
		}

		public ViewerDocument ActiveDocument => _documents.Count > 0 ? _documents[_documents.Count - 1] : null;

		public void OpenDoc(string fileName, bool readOnly)
		{
			var document = new ViewerDocument { FileName = fileName, ReadOnly = readOnly };
			_documents.Add(document);
			ShowActiveDocument();
			Task.Run(() => document.Read());
		}

		public void CloseActiveDoc()
		{
			_documents.Remove(ActiveDocument);
			ShowActiveDocument();
		}

		private void ShowActiveDocument()
		{
			var document = ActiveDocument;
			_title.Text = document == null ? "" : Path.GetFileName(document.FileName) + (document.ReadOnly ? " (read-only)" : "");
		}
	}
}
