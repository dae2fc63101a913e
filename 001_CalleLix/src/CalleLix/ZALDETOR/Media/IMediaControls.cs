/*
 * Player control surface: five playback methods, each with a matching Pressed event, and three
 * toggle properties (Loop, Shuffle, Mute), each with a Changed event.
 */
using System;

namespace CalleLix.ZALDETOR.Media
{
	public interface IMediaControls
	{
		event EventHandler PlayPressed;
		event EventHandler PausePressed;
		event EventHandler StopPressed;
		event EventHandler PrevPressed;
		event EventHandler NextPressed;
		event EventHandler LoopChanged;
		event EventHandler ShuffleChanged;
		event EventHandler MuteChanged;

		void Play();
		void Pause();
		void Stop();
		void Prev();
		void Next();
		bool Loop {get;set;}
		bool Shuffle {get;set;}
		bool Mute {get;set;}
	}
}
