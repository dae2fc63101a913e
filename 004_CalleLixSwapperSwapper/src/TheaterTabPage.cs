/*
 * Shows a media player inside a tab page and moves it into the application's mini-theater panel
 * while the tab is inactive. Init must run after construction, since mp is null until then. Init
 * either docks the player and counts its finished loads, or, when the player failed to load, fills
 * the page with an HTML error page from resources. Activate2 and Deactivate2 move the player
 * between this page and the panel only once MediaLoads is above zero. A separate tool window is
 * also created, owned by the application, and closing it only hides it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Media;

namespace CalleLix.Swapper.Swapper
{
	public class TheaterTabPage : TabPageBase
	{
		/// <summary>
		/// Copied from the player in Init; stays false until Init has run.
		/// </summary>
		bool MediaPlayerLoadError_p;
		protected MediaPlayer mp;
		public bool SwitchToPageOnAction = false;
		/// <summary>
		/// Counts finished loads of DefaultPlayer. It grows only after Init has subscribed
		/// LoadMediaComplete, which happens only when the player loaded, so a positive count also
		/// means mp is a working player.
		/// </summary>
		protected int MediaLoads = 0;
		private readonly System.Windows.Forms.Form MiniTheaterForm;

		public TheaterTabPage() : base()
      {
			InitializeComponent();
         MiniTheaterForm = new System.Windows.Forms.Form();
         MiniTheaterForm.ShowInTaskbar = false;
         MiniTheaterForm.Text = "Mini Theater";
         MiniTheaterForm.FormBorderStyle = FormBorderStyle.FixedToolWindow;
         MiniTheaterForm.TopLevel = true;
         MiniTheaterForm.Closing += MiniTheaterForm_Closing;
         App.Instance.AddOwnedForm(MiniTheaterForm);
         // HideMiniTheater touches only App.Instance panels, not mp, so it can run here before
         // Init.
         HideMiniTheater();
      }


      public bool MediaPlayerLoadError => MediaPlayerLoadError_p;



      public void Init()
      {
         mp = new MediaPlayer();
         mp.IsPlayingChanged += mp_IsPlayingChanged;
         MediaPlayerLoadError_p = mp.MediaPlayerLoadError;

         // The player object exists even on error, but its control is never added and the error
         // page takes its place.
         if (mp.MediaPlayerLoadError)
         {
            Browser HtmlViewer = new Browser();
            HtmlViewer.Dock = DockStyle.Fill;
            HtmlViewer.NavigateHtml(Raw.Buf2String((byte[])App.RM.GetObject("MediaPlayerError.html")));
            Controls.Add(HtmlViewer);
            return;
         }

         Controls.Add(mp);
         mp.Dock = DockStyle.Fill;
         Controls.Add(mp);

         // Registered so that DefaultPlayer, which reads element 0, returns this player on the
         // next line.
         Players_p.Add(mp);

         DefaultPlayer.LoadMediaComplete += LoadMediaComplete;
      }


      protected void LoadMediaComplete(object sender, EventArgs e)
      {
         ++MediaLoads;
      }


      private ArrayListWithEvents Players_p = new ArrayListWithEvents();
      public IMediaPlayer[] Players => (IMediaPlayer[])Players_p.ToArray(typeof(IMediaPlayer));



      public IMediaPlayer DefaultPlayer => Players[0];


      /// <summary>
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components = null;
	   /// <summary>
	   /// Clean up any resources being used.
	   /// </summary>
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
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			Name = "TheaterTabPage";
		}
		#endregion


      protected override void Activate2()
      {
			// A control has one parent, so adding mp back here takes it out of the mini-theater
			// panel.
			if (MediaLoads > 0)
			{
				HideMiniTheater();
				Controls.Add(mp);
			}

         base.Activate2();
      }


      protected override void Deactivate2()
      {
			if (MediaLoads > 0)
			{
				ShowMiniTheater();
			}

         base.Deactivate2();
      }


      public void HideMiniTheater()
      {
         App.Instance.panelMiniTheater.Hide();
         App.Instance.collapsibleSplitterMiniTheater.Hide();
      }


      public void ShowMiniTheater()
      {
			// Leaves the panel untouched when the player failed to load.
			if (mp.MediaPlayerLoadError)
			{
				return;
			}

         if (Controls.Contains(mp))
         {
            Controls.Remove(mp);
         }

         // Clearing first leaves mp as the panel's only child.
         App.Instance.panelMiniTheater.Controls.Clear();
         App.Instance.panelMiniTheater.Controls.Add(mp);
         App.Instance.panelMiniTheater.Show();
         App.Instance.collapsibleSplitterMiniTheater.Show();
      }


      #region Event Handlers

      void mp_IsPlayingChanged(object sender, System.EventArgs e)
      {
         MediaPlayer mp2 = (MediaPlayer)sender;
         // The window is hidden only when playback has fully stopped; pausing keeps it shown.
         if
         (
            !mp2.IsPlaying
            &&
            !mp2.IsPaused
         )
         {
            MiniTheaterForm.Hide();
         }
      }


      void MiniTheaterForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
      {
         // Cancelling keeps the form alive, so the same instance can be shown again after the user
         // closes it.
         e.Cancel = true;
         MiniTheaterForm.Hide();
      }


      #endregion
	}
}
