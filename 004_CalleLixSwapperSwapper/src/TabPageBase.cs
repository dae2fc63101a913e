/*
 * A WinForms page base that adds a title and a hidden flag, plus an info panel that shows either a
 * URL or an HTML string. Each property raises its change event only when the value really changes.
 * InfoSetHtml registers the HTML as a stream on the application's local web server under a fresh
 * local URI. It then passes that URI to InfoSetUrl, which reuses the panel's lone browser control
 * or assigns a new one.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Web;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.ZALDETOR;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using HTMLViewer = CalleLix.ZALDETOR.Forms.Browser;

namespace CalleLix.Swapper.Swapper
{
	public partial class TabPageBase : CalleLix.ZALDETOR.Forms.PageBase
	{
		public event EventHandler TitleChanged;
		public event EventHandler PageHiddenChanged;

		private System.ComponentModel.Container components = null;

		string Title_p="";
		bool PageHidden_p=false;

		public TabPageBase()
		{
			InitializeComponent();
		}

		public override bool IsActive
		{
			get
			{
				// In design mode the parent walk is skipped and the page counts as active.
				if (this.DesignMode) return true;
				CalleLix.ZALDETOR.Forms.IGetPage gp=App.Instance.ActivePage;
				// Climbs from this control through its parents, so a page nested inside the active
				// page is active too.
				for (Control p=this;p!=null;p=p.Parent)
                    if (p == gp.Page) return true;
				return false;
			}
		}

		public string Title
		{
			get { return Title_p; }
			set
			{
				// Assigning an equal value returns early, so TitleChanged fires only on a real
				// change.
				if (value==this.Title_p) return;
				Title_p=value;
				Stuff.InvokeEvent(TitleChanged,this,EventArgs.Empty,false);
			}
		}

		public bool PageHidden
		{
			get { return this.PageHidden_p; }
			set
			{
				if (value==this.PageHidden_p) return;
				PageHidden_p=value;
				Stuff.InvokeEvent(this.PageHiddenChanged,this,EventArgs.Empty,false);
			}
		}

		public void InfoSetUrl(string url)
		{
			if (this.InfoPanel==null) return;
			HTMLViewer hv;
			// A viewer is reused only when it is the panel's sole control; anything else gets a
			// new viewer set through InfoPanelControl.
			if (this.InfoPanel.Controls.Count==1 && this.InfoPanel.Controls[0] is HTMLViewer)
				hv=(HTMLViewer)this.InfoPanel.Controls[0];
			else
			{
				hv=new HTMLViewer();
				this.InfoPanelControl=hv;
			}
			hv.NavigateUrl(url);
		}

		public void InfoSetHtml(string html)
		{
			if (this.InfoPanel==null) return;
			// A null html becomes an empty page written by HtmlTextWriter2's begin and end calls.
			if (html==null)
			{
				HtmlTextWriter2 hi=new HtmlTextWriter2(new System.IO.StringWriter());
				hi.WriteBeginPage();
				hi.WriteEndPage();
				html=hi.InnerWriter.ToString();
			}
			Uri newUri=App.Instance.serventWebserver.namedStreamHandler.UniqueLocalUri;
			App.Instance.serventWebserver.namedStreamHandler.AddItem(new StreamWebItem(Stuff.String2Stream(html),html.Length,"text/html"),newUri);
			this.InfoSetUrl(newUri.ToString());
		}

		protected HTMLViewer InfoSetHtmlViewer
		{
			get
			{
				try
				{
					// Returns the first panel control when it is a browser; if there is no panel
					// or control, the exception is published and null returned.
					if (this.InfoPanel.Controls[0] is HTMLViewer)
						return (HTMLViewer)this.InfoPanel.Controls[0];
				}
				catch (Exception e)
				{
					ExceptionManager.Publish(e);
				}
				return null;
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			// 
			// TabPageBase
			// 
			this.Name = "TabPageBase";
			this.Size = new System.Drawing.Size(714, 518);
			this.Load += new System.EventHandler(this.TabPageBase_Load);

		}

		private void TabPageBase_Load(object sender, System.EventArgs e)
		{
			this.SetText();
		}

	}
}
