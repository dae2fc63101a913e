using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// The column chooser of the listing pages. A listing is defined by an XML resource of this
	/// program named after it (read with App.GetEmbeddedResourceAsString, e.g. "Connections.xml"):
	/// <code>
	/// &lt;Listing&gt;
	///   &lt;Column Name="Host" Width="120"/&gt;
	///   &lt;Column Name="Agent" Shown="false"/&gt;
	/// &lt;/Listing&gt;
	/// </code>
	/// The columns in order, Name being the field the page shows; Width is in pixels (the width
	/// passed to Go when absent) and Shown says whether the column is on (true when absent). A file
	/// of the same form and name in the current (data) folder wins over the resource: the dialog
	/// writes it when the user accepts a new choice.
	/// </summary>
	public class ChooseDetails : SimpleDialogForm
	{
		public sealed class Vs
		{
			Vs() { }
			// Width in pixels of a column whose listing gives none
			public static int DefaultWidth = 100;
		}

		private System.Windows.Forms.Label labelInfo;
		private System.Windows.Forms.Panel panelBottom;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.Container components = null;

		protected ChooseDetails(UpDownShowHide ud)
		{
			InitializeComponent();
			ud.Dock=DockStyle.Fill;
			Controls.Add(ud);
			ud.BringToFront();
		}

		/// <summary>
		/// The listing's columns, then the extra field names it does not name yet (hidden, at
		/// defaultWidth). With showDialog the user chooses in the dialog: null when cancelled,
		/// otherwise the choice, which is also saved for the listing.
		/// </summary>
		public static UpDownShowHide Go(string listingName, ICollection extraFieldNames, int defaultWidth, bool showDialog)
		{
			UpDownShowHide ud=new UpDownShowHide();
			ud.SetList(Load(listingName,extraFieldNames,defaultWidth));
			if (!showDialog)
				return ud;
			UpDownShowHide.Item[] items;
			using (ChooseDetails cd=new ChooseDetails(ud))
			{
				if (cd.ShowDialog(App.Instance)!=DialogResult.OK)
					return null;
				items=ud.GetList();
			}
			Save(listingName,items);
			ud=new UpDownShowHide();
			ud.SetList(items);
			return ud;
		}

		static string UserCopyPath(string listingName)
		{
			return Stuff.ConcatPaths(Environment.CurrentDirectory,listingName);
		}

		static ArrayList Load(string listingName, ICollection extraFieldNames, int defaultWidth)
		{
			string path=UserCopyPath(listingName);
			XmlDocument doc=new XmlDocument();
			doc.LoadXml(File.Exists(path) ? File.ReadAllText(path) : App.GetEmbeddedResourceAsString(listingName));
			ArrayList items=new ArrayList();
			Hashtable names=new Hashtable();
			foreach (XmlElement e in doc.DocumentElement.SelectNodes("Column"))
			{
				string name=e.GetAttribute("Name");
				int width=e.HasAttribute("Width") ? XmlConvert.ToInt32(e.GetAttribute("Width")) : defaultWidth;
				bool shown=!e.HasAttribute("Shown") || XmlConvert.ToBoolean(e.GetAttribute("Shown"));
				items.Add(new UpDownShowHide.Item(name,width,shown));
				names[name]=true;
			}
			if (extraFieldNames!=null)
			{
				foreach (string name in extraFieldNames)
				{
					if (names.Contains(name))
						continue;
					items.Add(new UpDownShowHide.Item(name,defaultWidth,false));
					names[name]=true;
				}
			}
			return items;
		}

		static void Save(string listingName, UpDownShowHide.Item[] items)
		{
			XmlTextWriter w=new XmlTextWriter(UserCopyPath(listingName),System.Text.Encoding.UTF8);
			try
			{
				w.Formatting=Formatting.Indented;
				w.WriteStartElement("Listing");
				foreach (UpDownShowHide.Item it in items)
				{
					w.WriteStartElement("Column");
					w.WriteAttributeString("Name",it.Name);
					w.WriteAttributeString("Width",XmlConvert.ToString((int)it.FN0));
					w.WriteAttributeString("Shown",XmlConvert.ToString(it.Shown));
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}
			finally
			{
				w.Close();
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelInfo = new System.Windows.Forms.Label();
			this.panelBottom = new System.Windows.Forms.Panel();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.panelBottom.SuspendLayout();
			this.SuspendLayout();
			// 
			// labelInfo
			// 
			this.labelInfo.Dock = System.Windows.Forms.DockStyle.Top;
			this.labelInfo.Name = "labelInfo";
			this.labelInfo.Size = new System.Drawing.Size(336, 32);
			this.labelInfo.TabIndex = 0;
			this.labelInfo.Text = "Select the details you want to display for the items in this list.";
			this.labelInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// panelBottom
			// 
			this.panelBottom.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.buttonOK,
																					  this.buttonCancel});
			this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelBottom.Name = "panelBottom";
			this.panelBottom.Size = new System.Drawing.Size(336, 40);
			this.panelBottom.TabIndex = 2;
			// 
			// buttonOK
			// 
			this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOK.Location = new System.Drawing.Point(152, 8);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(80, 24);
			this.buttonOK.TabIndex = 0;
			this.buttonOK.Text = "OK";
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(248, 8);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(80, 24);
			this.buttonCancel.TabIndex = 1;
			this.buttonCancel.Text = "Cancel";
			// 
			// ChooseDetails
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(336, 320);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.labelInfo,
																		  this.panelBottom});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "ChooseDetails";
			this.Text = "Choose Details";
			this.panelBottom.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
