/*
 * Playback contract over a list of media items, with an integer order array and current index,
 * play state, position, duration, volume and mute, plus LoadMedia and a LoadMediaComplete event.
 */
using System;

namespace CalleLix.ZALDETOR.Media
{
	public interface IMediaPlayer
	{
		bool IsLoaded {get;}
		bool IsPlaying {get;}
		bool IsPaused {get;}
		event EventHandler IsPlayingChanged;
		IMediaItem[] Items {get;set;}
		event EventHandler ItemsChanged;
		int[] ItemsOrder {get;set;}
		int ItemOrderIndex {get;set;}
		event EventHandler ItemOrderIndexChanged;
		double MediaPosition {get;set;}
		double MediaDuration {get;}
		bool Mute {get;set;}
		int Volume {get;set;}
		void Pause();
		void Stop();
		void Play();
		event EventHandler LoadMediaComplete;
		void LoadMedia(string Url);
	}
}
