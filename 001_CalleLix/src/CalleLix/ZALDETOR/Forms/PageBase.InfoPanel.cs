using System;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// The page's info panel: a container the page owner provides (InfoPanel) in which the page
	/// shows one details control at a time (InfoPanelControl).
	/// </summary>
	public partial class PageBase
	{
		private Control InfoPanel_p;
		private Control InfoPanelControl_p;

		/// <summary>
		/// Raised each time InfoPanelControl is set, also when it is set to null.
		/// </summary>
		public event EventHandler InfoPanelDataChanged;

		/// <summary>
		/// The container that holds InfoPanelControl; null when the page has none.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public Control InfoPanel
		{
			get { return InfoPanel_p; }
			set { InfoPanel_p = value; }
		}

		/// <summary>
		/// The control shown in InfoPanel, filling it. Setting a new one replaces and disposes the
		/// previous one; null empties the panel. Each set raises InfoPanelDataChanged.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		protected virtual Control InfoPanelControl
		{
			get { return InfoPanelControl_p; }
			set
			{
				Control old = InfoPanelControl_p;
				InfoPanelControl_p = value;
				if (null != value)
				{
					value.Dock = DockStyle.Fill;
				}
				if (null != InfoPanel_p)
				{
					InfoPanel_p.SuspendLayout();
					InfoPanel_p.Controls.Clear();
					if (null != value)
					{
						InfoPanel_p.Controls.Add(value);
					}
					InfoPanel_p.ResumeLayout();
				}
				if (null != old && !object.ReferenceEquals(old, value))
				{
					old.Dispose();
				}
				Stuff.InvokeEvent(InfoPanelDataChanged, this, EventArgs.Empty, false);
			}
		}
	}
}
