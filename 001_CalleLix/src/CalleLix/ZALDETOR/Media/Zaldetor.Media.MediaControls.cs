/*
 * A user control that turns play, pause, stop, previous and next requests into events, and holds
 * loop, shuffle and mute flags that raise change events. It subscribes to the attached media
 * player's item, playing-state and order-index events and funnels them into
 * OnRethinkButtonStrategy, an empty hook that subclasses override to refresh their buttons. The
 * command methods only raise events; they never call the player themselves.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Media
{
	/// <summary>
	/// Summary description for MediaControls.
	/// </summary>
	public class MediaControls : System.Windows.Forms.UserControl, IMediaControls
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

    /// <summary>
    /// Null means no player is attached and no player events are subscribed.
    /// </summary>
    IMediaPlayer MediaPlayer_p = null;
    public virtual IMediaPlayer MediaPlayer
    {
      get
      {
        return MediaPlayer_p;
      }
      set
      {
        // Detaching from the previous player first stops it from calling back into this control.
        // Reassigning the same player removes and re-adds the handlers, so it still ends with one
        // subscription each and still raises MediaPlayerChanged.
        if (MediaPlayer_p != null)
        {
          MediaPlayer_p.ItemsChanged -= RethinkButtonStrategyEH;
          MediaPlayer_p.IsPlayingChanged -= RethinkButtonStrategyEH;
          MediaPlayer_p.ItemOrderIndexChanged -= RethinkButtonStrategyEH;
        }
        MediaPlayer_p = value;
        if (MediaPlayer_p != null)
        {
          MediaPlayer_p.ItemsChanged += RethinkButtonStrategyEH;
          MediaPlayer_p.IsPlayingChanged += RethinkButtonStrategyEH;
          MediaPlayer_p.ItemOrderIndexChanged += RethinkButtonStrategyEH;
        }
        OnMediaPlayerChanged(EventArgs.Empty);
      }
    }

    public event EventHandler MediaPlayerChanged;
    protected virtual void OnMediaPlayerChanged(EventArgs e)
    {
      // The button hook runs before external MediaPlayerChanged listeners, so subclass button
      // state is already updated when they run.
      OnRethinkButtonStrategy(e);
      Stuff.InvokeEvent(MediaPlayerChanged, this, e, false);
    }

    /// <summary>
    /// Built once in the constructor and shared by all three subscriptions and their removals.
    /// </summary>
    readonly EventHandler RethinkButtonStrategyEH;

    void RethinkButtonStrategyInternal(object sender, EventArgs e)
    {
      OnRethinkButtonStrategy(e);
    }

    /// <summary>
    /// Called after every subscribed player event and after each player change. The default does
    /// nothing.
    /// </summary>
    protected virtual void OnRethinkButtonStrategy(EventArgs e)
    {
    }

	public MediaControls()
	{
		InitializeComponent();
    RethinkButtonStrategyEH = new EventHandler(RethinkButtonStrategyInternal);
	}

	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if(components != null)
				components.Dispose();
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
      components = new System.ComponentModel.Container();
		}
    #endregion

    public event EventHandler PlayPressed;
    /// <summary>
    /// Only raises PlayPressed; whoever handles the event performs the playback. Pause, Stop, Prev
    /// and Next follow the same pattern.
    /// </summary>
    public void Play()
    {
      OnPlayPressed(EventArgs.Empty);
    }
    protected virtual void OnPlayPressed(EventArgs e)
    {
      Stuff.InvokeEvent(PlayPressed, this, e, false);
    }

    public event EventHandler PausePressed;
    public void Pause()
    {
      OnPausePressed(EventArgs.Empty);
    }
    protected virtual void OnPausePressed(EventArgs e)
    {
      Stuff.InvokeEvent(PausePressed, this, e, false);
    }

    public event EventHandler StopPressed;
    public void Stop()
    {
      OnStopPressed(EventArgs.Empty);
    }
    protected virtual void OnStopPressed(EventArgs e)
    {
      Stuff.InvokeEvent(StopPressed, this, e, false);
    }

    public event EventHandler PrevPressed;
    public void Prev()
    {
      OnPrevPressed(EventArgs.Empty);
    }
    protected virtual void OnPrevPressed(EventArgs e)
    {
      Stuff.InvokeEvent(PrevPressed, this, e, false);
    }

    public event EventHandler NextPressed;
    public void Next()
    {
      OnNextPressed(EventArgs.Empty);
    }
    protected virtual void OnNextPressed(EventArgs e)
    {
      Stuff.InvokeEvent(NextPressed, this, e, false);
    }


    public event EventHandler LoopChanged;
    bool Loop_p = false;
    public bool Loop
    {
      get
      {
        return Loop_p;
      }
      set
      {
        // The event fires only on an actual change; assigning the current value is silent. Shuffle
        // and Mute behave the same.
        if (Loop_p != value)
        {
          Loop_p = value;
          OnLoopChanged(EventArgs.Empty);
        }
      }
    }
    protected virtual void OnLoopChanged(EventArgs e)
    {
      Stuff.InvokeEvent(LoopChanged, this, e, false);
    }

    public event EventHandler ShuffleChanged;
    bool Shuffle_p = false;
    public bool Shuffle
    {
      get
      {
        return Shuffle_p;
      }
      set
      {
        if (Shuffle_p != value)
        {
          Shuffle_p = value;
          OnShuffleChanged(EventArgs.Empty);
        }
      }
    }
    protected virtual void OnShuffleChanged(EventArgs e)
    {
      Stuff.InvokeEvent(ShuffleChanged, this, e, false);
    }

    public event EventHandler MuteChanged;
    bool Mute_p = false;
    public bool Mute
    {
      get
      {
        return Mute_p;
      }
      set
      {
        if (Mute_p != value)
        {
          Mute_p = value;
          OnMuteChanged(EventArgs.Empty);
        }
      }
    }
    protected virtual void OnMuteChanged(EventArgs e)
    {
      Stuff.InvokeEvent(MuteChanged, this, e, false);
    }
  }
}
