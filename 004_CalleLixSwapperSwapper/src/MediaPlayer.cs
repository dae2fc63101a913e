// The theater's media player. Windows' media playback engine is not available here (the program runs
// under Mono on Linux), so this player decodes no sound or video: it shows pictures itself and, for
// audio and video, keeps a play clock (play, pause, stop, position, moving on to the next item when
// the item's length, if known, has run out) and shows the item's title with the clock. A picture is
// shown for Vs.PictureSeconds, then the list moves on.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Media;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Plays the items in ItemsOrder one after the other: a picture is shown for Vs.PictureSeconds,
	/// an audio or video item runs on a clock. An item's length is known when its Tag is a field
	/// applicator with "Audio.Duration" (seconds); without it the clock runs until the user moves on.
	/// </summary>
	public class MediaPlayer : System.Windows.Forms.UserControl, IMediaPlayer
	{
		public sealed class Vs
		{
			Vs() { }
			// Seconds a picture is shown before the list moves on
			public static int PictureSeconds = 5;
		}

		static readonly string[] PictureExtensions = { ".jpg", ".jpeg", ".jpe", ".png", ".gif", ".bmp", ".tif", ".tiff", ".ico" };

		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Label labelClock;
		private System.Windows.Forms.Timer timerClock;
		private System.ComponentModel.IContainer components = null;

		IMediaItem[] Items_p = new IMediaItem[0];
		int[] ItemsOrder_p = new int[0];
		int ItemOrderIndex_p = -1;
		bool IsLoaded_p;
		bool IsPlaying_p;
		bool IsPaused_p;
		bool Mute_p;
		int Volume_p = 100;
		/// <summary>
		/// The play clock: runs while playing; offset holds a position set by the caller.
		/// </summary>
		readonly Stopwatch clock = new Stopwatch();
		double clockOffset;
		double duration;

		public MediaPlayer()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Always false: this player needs no engine, so it never fails to load.
		/// </summary>
		public bool MediaPlayerLoadError
		{
			get { return false; }
		}

		public bool IsLoaded
		{
			get { return IsLoaded_p; }
		}

		public bool IsPlaying
		{
			get { return IsPlaying_p; }
		}

		public bool IsPaused
		{
			get { return IsPaused_p; }
		}

		public event EventHandler IsPlayingChanged;
		public event EventHandler ItemsChanged;
		public event EventHandler ItemOrderIndexChanged;
		public event EventHandler LoadMediaComplete;

		/// <summary>
		/// Setting the items stops playback and plays them in the given order.
		/// </summary>
		public IMediaItem[] Items
		{
			get { return Items_p; }
			set
			{
				Stop();
				Items_p = value ?? new IMediaItem[0];
				int[] order = new int[Items_p.Length];
				for (int i = 0; i < order.Length; i++) order[i] = i;
				ItemsOrder_p = order;
				Stuff.InvokeEvent(ItemsChanged, this, EventArgs.Empty, false);
				ItemOrderIndex = order.Length > 0 ? 0 : -1;
			}
		}

		public int[] ItemsOrder
		{
			get { return ItemsOrder_p; }
			set
			{
				ItemsOrder_p = value ?? new int[0];
				Stuff.InvokeEvent(ItemsChanged, this, EventArgs.Empty, false);
			}
		}

		/// <summary>
		/// Moving to another position loads that item; playback goes on if it was running.
		/// </summary>
		public int ItemOrderIndex
		{
			get { return ItemOrderIndex_p; }
			set
			{
				ItemOrderIndex_p = value;
				bool playing = IsPlaying_p;
				LoadCurrent();
				Stuff.InvokeEvent(ItemOrderIndexChanged, this, EventArgs.Empty, false);
				if (playing) Play();
			}
		}

		IMediaItem CurrentItem
		{
			get
			{
				if (ItemOrderIndex_p < 0 || ItemOrderIndex_p >= ItemsOrder_p.Length) return null;
				int i = ItemsOrder_p[ItemOrderIndex_p];
				return (i >= 0 && i < Items_p.Length) ? Items_p[i] : null;
			}
		}

		/// <summary>
		/// Seconds into the current item.
		/// </summary>
		public double MediaPosition
		{
			get
			{
				double p = clockOffset + clock.Elapsed.TotalSeconds;
				return (duration > 0) ? Math.Min(p, duration) : p;
			}
			set
			{
				clockOffset = Math.Max(0, value);
				if (clock.IsRunning) clock.Restart();
				else clock.Reset();
				ShowClock();
			}
		}

		/// <summary>
		/// The current item's length in seconds (a picture's is its showing time), 0 when unknown.
		/// </summary>
		public double MediaDuration
		{
			get { return duration; }
		}

		/// <summary>
		/// Kept for the controls; there is no sound to mute or turn down.
		/// </summary>
		public bool Mute
		{
			get { return Mute_p; }
			set { Mute_p = value; }
		}

		public int Volume
		{
			get { return Volume_p; }
			set { Volume_p = value; }
		}

		/// <summary>
		/// Plays the one item at Url.
		/// </summary>
		public void LoadMedia(string Url)
		{
			Items = new IMediaItem[] { new MediaItem(Url) };
		}

		public void Play()
		{
			if (!IsLoaded_p) return;
			clock.Start();
			timerClock.Start();
			SetPlayState(true, false);
		}

		public void Pause()
		{
			if (!IsPlaying_p) return;
			clock.Stop();
			timerClock.Stop();
			SetPlayState(false, true);
			ShowClock();
		}

		public void Stop()
		{
			clock.Reset();
			clockOffset = 0;
			timerClock.Stop();
			SetPlayState(false, false);
			ShowClock();
		}

		void SetPlayState(bool playing, bool paused)
		{
			if (playing == IsPlaying_p && paused == IsPaused_p) return;
			IsPlaying_p = playing;
			IsPaused_p = paused;
			Stuff.InvokeEvent(IsPlayingChanged, this, EventArgs.Empty, false);
		}

		/// <summary>
		/// Loads the item at ItemOrderIndex, stopped at its start, and raises LoadMediaComplete.
		/// </summary>
		void LoadCurrent()
		{
			Stop();
			Image old = pictureBox.Image;
			pictureBox.Image = null;
			if (old != null) old.Dispose();
			duration = 0;
			IsLoaded_p = false;
			IMediaItem item = CurrentItem;
			if (item != null)
			{
				try
				{
					if (IsPicture(item.Url))
					{
						pictureBox.Image = ReadPicture(item.Url);
						duration = Vs.PictureSeconds;
					}
					else
					{
						IFieldApplicator ifa = item.Tag as IFieldApplicator;
						if (ifa != null) duration = Convert.ToDouble(FieldApplicator.FieldGet(ifa, "Audio.Duration", 0));
					}
					IsLoaded_p = true;
				}
				catch (Exception e)
				{
					Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
				}
			}
			pictureBox.Visible = pictureBox.Image != null;
			labelClock.Visible = !pictureBox.Visible;
			ShowClock();
			Stuff.InvokeEvent(LoadMediaComplete, this, EventArgs.Empty, false);
		}

		static bool IsPicture(string url)
		{
			string path = url;
			Uri u;
			if (Uri.TryCreate(url, UriKind.Absolute, out u)) path = u.AbsolutePath;
			string ext = Path.GetExtension(path);
			if ((ContentTypeStuff.ContentTypeFromExtension(ext) ?? "").StartsWith("image/")) return true;
			return Array.IndexOf(PictureExtensions, ext.ToLowerInvariant()) >= 0;
		}

		/// <summary>
		/// A file path or file: URI is read from disk, anything else is fetched by URL. The picture
		/// is copied so that the stream can be closed.
		/// </summary>
		static Image ReadPicture(string url)
		{
			Uri u;
			Stream s;
			if (Uri.TryCreate(url, UriKind.Absolute, out u) && !u.IsFile)
				s = new System.Net.WebClient().OpenRead(u);
			else
				s = File.OpenRead(u != null ? u.LocalPath : url);
			using (s)
			{
				using (Image i = Image.FromStream(s))
				{
					return new Bitmap(i);
				}
			}
		}

		void ShowClock()
		{
			IMediaItem item = CurrentItem;
			if (item == null)
			{
				labelClock.Text = "";
				return;
			}
			string title = Stuff.StringHasData(item.Title) ? item.Title : Path.GetFileName(item.Url);
			string time = Format.TimeSpan(TimeSpan.FromSeconds((int)MediaPosition), true);
			if (duration > 0) time += " / " + Format.TimeSpan(TimeSpan.FromSeconds((int)duration), true);
			labelClock.Text = IsLoaded_p ? string.Format("{0}\r\n{1}", title, time) : string.Format("{0}\r\nCannot be loaded.", title);
		}

		/// <summary>
		/// Once a second: shows the clock and, when the item's length has run out, goes on to the
		/// next item, or stops after the last.
		/// </summary>
		private void timerClock_Tick(object sender, System.EventArgs e)
		{
			ShowClock();
			if (duration > 0 && MediaPosition >= duration)
			{
				if (ItemOrderIndex_p + 1 < ItemsOrder_p.Length) ItemOrderIndex = ItemOrderIndex_p + 1;
				else Stop();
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

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.labelClock = new System.Windows.Forms.Label();
			this.timerClock = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// pictureBox
			// 
			this.pictureBox.BackColor = System.Drawing.Color.Black;
			this.pictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.pictureBox.TabIndex = 0;
			this.pictureBox.TabStop = false;
			this.pictureBox.Visible = false;
			// 
			// labelClock
			// 
			this.labelClock.BackColor = System.Drawing.Color.Black;
			this.labelClock.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelClock.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F);
			this.labelClock.ForeColor = System.Drawing.Color.White;
			this.labelClock.Name = "labelClock";
			this.labelClock.TabIndex = 1;
			this.labelClock.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// timerClock
			// 
			this.timerClock.Interval = 1000;
			this.timerClock.Tick += new System.EventHandler(this.timerClock_Tick);
			// 
			// MediaPlayer
			// 
			this.BackColor = System.Drawing.Color.Black;
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.labelClock);
			this.Name = "MediaPlayer";
			this.Size = new System.Drawing.Size(320, 240);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
