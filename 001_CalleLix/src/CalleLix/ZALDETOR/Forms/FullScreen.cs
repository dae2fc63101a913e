/*
 * Switches one form between its normal window and a borderless window covering the screen. On
 * entering, it saves the menu, border style, size grip, topmost flag, location and size, then
 * restores them on leaving. While in full-screen mode, activation handlers make the form topmost
 * only while it is active.
 */
using System;
using System.Windows.Forms;

using System.Resources;

namespace CalleLix.ZALDETOR.Forms
{
	public class FullScreen 
	{
      private readonly System.Windows.Forms.Form f;
	   /// <summary>
	   /// Backing field; the property setter updates it before changing the form.
	   /// </summary>
	   private bool FullScreenMode_p=false;
	   /// <summary>
	   /// The saved values are meaningful only after full-screen mode has been entered at least
	   /// once.
	   /// </summary>
	   private System.Drawing.Point LocationOrig;
	   private System.Drawing.Size SizeOrig;
	   private System.Windows.Forms.SizeGripStyle SizeGripStyleOrig;
	   private System.Windows.Forms.FormBorderStyle FormBorderStyleOrig;
	   private System.Windows.Forms.MainMenu MainMenuOrig;
	   private bool TopMostOrig;
		
      /// <summary>
      /// The event handlers are attached for the life of this object and never removed.
      /// </summary>
      public FullScreen(System.Windows.Forms.Form f)
      {
         this.f=f;
         this.f.Activated+=new EventHandler(Activated);
         this.f.Deactivate+=new EventHandler(Deactivate);
      }

      private void Activated(object sender, System.EventArgs e)
      {
         if ( !FullScreenMode ) return;
         f.TopMost=true;
      }

      private void Deactivate(object sender, System.EventArgs e)
      {
         if ( !FullScreenMode ) return;
         // Dropping topmost on deactivation lets other windows come in front while the form stays
         // full screen.
         f.TopMost=false;
      }

	   public bool FullScreenMode
	   {
		   get
		   {
			   return this.FullScreenMode_p;
		   }
		   set
		   {
			   // A repeated set returns early, so the saved originals are not overwritten with
			   // full-screen values.
			   if ( value == this.FullScreenMode ) { return; }
			   FullScreenMode_p = value;
			   // Redraw is locked during the changes; the finally block unlocks it even if a step
			   // throws.
			   Win32.LockWindowUpdate(f.Handle);
			   try
			   {
				   if (value)
				   {
					   this.LocationOrig = this.f.Location;
					   this.SizeOrig = this.f.Size;
					   this.SizeGripStyleOrig = this.f.SizeGripStyle;
					   this.FormBorderStyleOrig = this.f.FormBorderStyle;
					   this.TopMostOrig = this.f.TopMost;
					   this.MainMenuOrig = this.f.Menu;
					   this.f.Menu = null;
					   this.f.FormBorderStyle = FormBorderStyle.None;
					   this.f.SizeGripStyle = SizeGripStyle.Hide;
					   this.f.TopMost = true;
					   // Fills the primary screen size reported by the system metrics, anchored at
					   // (0, 0).
					   this.f.Size = new System.Drawing.Size(Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSCREEN), Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYSCREEN));
					   this.f.Location = new System.Drawing.Point(0, 0);
				   }
				   else
				   {
					   this.f.FormBorderStyle = this.FormBorderStyleOrig;
					   this.f.SizeGripStyle = this.SizeGripStyleOrig;
					   this.f.TopMost = this.TopMostOrig;
					   this.f.Location = this.LocationOrig;
					   this.f.Size = this.SizeOrig;
					   this.f.Menu = this.MainMenuOrig;
				   }
			   }
			   finally { Win32.LockWindowUpdate(System.IntPtr.Zero); }
		   }
	   }
	}
}
