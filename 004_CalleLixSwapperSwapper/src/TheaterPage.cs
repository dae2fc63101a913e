/*
 * Hosts a media player on a page and loads it lazily, on first activation or on the first read of
 * MediaPlayerLoadError. If loading fails, the position track bar is hidden and an HTML error page
 * fills the page instead. Once the player is loaded, PeriodicUpdate refreshes the shared
 * elapsed/total time label and forwards the tick to the player. The play-all tasks scan ready
 * local files, keep those whose file-name-derived content type matches a MIME wildcard, and hand
 * them to the application to open.
 */
#region Using directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;


using Ipc = System.Web.Services.Protocols;

using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Media;

#endregion
namespace CalleLix.Swapper.Swapper
{
	public class TheaterPage : PageBase
	{
		/// <summary>
		/// Backing value for MediaPlayerLoadError; it stays false until TryLoad has run.
		/// </summary>
		bool MediaPlayerLoadError_p;

		[Task("Page Tasks","Switch to page on media open")]
		public bool SwitchToPageOnAction=true;

		/// <summary>
		/// Set on TryLoad's first call so that player initialization and control setup happen at
		/// most once.
		/// </summary>
		private bool TryLoadAttempted=false;

		[Task("Item Tasks","Repeat")]
		public bool Repeat=true;

		private CalleLix.ZALDETOR.Forms.TrackBar2 trackBarMediaPosition;

		public readonly MediaPlayer MediaPlayer;

		private System.ComponentModel.IContainer components = null;

		public TheaterPage() : base("Theater", Images.PageIcons.LargeImageList.Images[10])
		{
			InitializeComponent();
			MediaPlayer=new MediaPlayer();
		}

		/// <summary>
		/// Reading this property can initialize the player, because it calls TryLoad before
		/// returning the cached flag.
		/// </summary>
		public bool MediaPlayerLoadError {
			get {
				TryLoad();
				return MediaPlayerLoadError_p;
			}
		}

		protected void TryLoad()
		{
			if (TryLoadAttempted)
				return;
			TryLoadAttempted=true;
			MediaPlayer.InitPlayer();
			MediaPlayerLoadError_p=MediaPlayer.MediaPlayerLoadError;
			// On failure the player control is never added, so the page shows only the error
			// viewer.
			if (MediaPlayer.MediaPlayerLoadError)
			{
				trackBarMediaPosition.Hide();
				HTMLViewer hv=new HTMLViewer();
				hv.Dock=DockStyle.Fill;
				hv.ShowHTML(Raw.Buf2String((byte[])App.RM.GetObject("MediaPlayerError.html")));
				Controls.Add(hv);
				return;
			}
			trackBarMediaPosition.Show();
			MediaPlayer.RegisterPositionalTrackBar(trackBarMediaPosition);
			Controls.Add(MediaPlayer);
			MediaPlayer.Dock=DockStyle.Fill;
			Controls.Add(MediaPlayer);
			// Bringing the Fill-docked player to the front makes it lay out last, so it takes the
			// space left above the bottom-docked track bar.
			MediaPlayer.BringToFront();
		}

		public bool IsMediaPlayerOK
		{
			// Reads the player's flag directly without calling TryLoad; the play tasks use it as
			// their enabling condition.
			get { return !MediaPlayer.MediaPlayerLoadError; }
		}

		public IMediaPlayer DefaultPlayer
		{
			get { return MediaPlayer; }
		}

		#region TheaterPage Members
		protected override void ActivateFirstTime()
		{
			TryLoad();
			base.ActivateFirstTime();
		}

		public override bool PeriodicUpdateMustBeCalledFromGuiThread
		{
			// Asks for GUI-thread calls only once the player is loaded, since PeriodicUpdate then
			// touches controls.
			get { return MediaPlayer.IsLoaded; }
		}

		public override void PeriodicUpdate()
		{
			base.PeriodicUpdate ();
			if (!MediaPlayer.IsLoaded)
				return;
			double tt= MediaPlayer.TimeForCurrentItem;
			string s="";
			// Both times are truncated to whole seconds by the int casts; a non-positive total
			// leaves the label empty.
			if (tt>0)
				s=string.Format("{0} / {1}",Format.TimeSpan(new TimeSpan(0,0,(int)MediaPlayer.TimeElapsedForCurrentItem),true,null),Format.TimeSpan(new TimeSpan(0,0,(int)tt),true,null));
			App.Instance.labelItemMediaTime.Text=s;
			MediaPlayer.PeriodicUpdate();
		}

		[Task("Page Tasks","Play all videos","IsMediaPlayerOK")]
		public void PlayAllVideos()
		{
			PlayAllX(RegexHelpers.Common.MimeExpression2Regex("video/*"));
		}

		[Task("Page Tasks","Play all music","IsMediaPlayerOK")]
		public void PlayAllMusic()
		{
			PlayAllX(RegexHelpers.Common.MimeExpression2Regex("audio/*"));
		}

		[Task("Page Tasks","Show all pictures","IsMediaPlayerOK")]
		public void PlayAllPictures()
		{
			PlayAllX(RegexHelpers.Common.MimeExpression2Regex("image/*"));
		}

		/// <summary>
		/// Builds the list of matching files and opens them; the call to OpenFiles happens even
		/// when nothing matched.
		/// </summary>
		protected void PlayAllX(Regex r)
		{
			ArrayList al=new ArrayList();
			foreach (ILocalFileSource fs in App.Instance.serventManager.fs.ReadyItems)
			{
				try
				{
					// A file whose content type is null is skipped, and any exception for one file
					// is swallowed so the scan continues.
					string ct=CalleLix.ZALDETOR.ContentTypeStuff.ContentTypeFromFileName(fs.Name);
					if (ct!=null && r.IsMatch(ct))
						al.Add(fs);
				}
				catch (Exception){}
			}
			App.Instance.OpenFiles(al);
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.trackBarMediaPosition = new CalleLix.ZALDETOR.Forms.TrackBar2();
			((System.ComponentModel.ISupportInitialize)(this.trackBarMediaPosition)).BeginInit();
			this.SuspendLayout();
			this.trackBarMediaPosition.BackColor = System.Drawing.Color.Black;
			this.trackBarMediaPosition.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.trackBarMediaPosition.Location = new System.Drawing.Point(0, 526);
			this.trackBarMediaPosition.Name = "trackBarMediaPosition";
			this.trackBarMediaPosition.Size = new System.Drawing.Size(648, 50);
			this.trackBarMediaPosition.TabIndex = 0;
			this.trackBarMediaPosition.TickStyle = System.Windows.Forms.TickStyle.TopLeft;
			this.Controls.Add(this.trackBarMediaPosition);
			this.Name = "TheaterPage";
			((System.ComponentModel.ISupportInitialize)(this.trackBarMediaPosition)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
		#endregion
	}
}
