using System;
using System.Windows.Forms;

namespace CalleLix.Swapper.Swapper
{
	public partial class TabPageBase
	{
		/// <summary>
		/// Shows plain text in the info panel, in a read-only text box; a text box that is already
		/// the panel's sole control is reused. A null text empties the panel. Without an info panel
		/// nothing happens.
		/// </summary>
		public void InfoSetText(string text)
		{
			if (this.InfoPanel==null) return;
			if (text==null)
			{
				this.InfoPanelControl=null;
				return;
			}
			TextBox tb;
			if (this.InfoPanel.Controls.Count==1 && this.InfoPanel.Controls[0] is TextBox)
				tb=(TextBox)this.InfoPanel.Controls[0];
			else
			{
				tb=new TextBox();
				tb.Multiline=true;
				tb.ReadOnly=true;
				tb.WordWrap=false;
				tb.ScrollBars=ScrollBars.Both;
			}
			// The callers build their text with "\n" line ends; a text box breaks lines only on CRLF.
			tb.Text=text.Replace("\r\n","\n").Replace("\n","\r\n");
			if (this.InfoPanelControl!=tb)
				this.InfoPanelControl=tb;
		}
	}
}
