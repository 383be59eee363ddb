// Stand-in for the studio's engine library (PSSCommon): sound. It plays nothing and reads no sound
// file; it keeps the volumes and each instance's state (looping, fading, stopped) that the game
// reads back.
using System;
using System.Collections.Generic;

namespace PSSCommon
{
	public static class AudioManager
	{
		public static float EffectVolume { get; set; } = 1.0f;
		public static float BGMVolume { get; set; } = 1.0f;
		public static float BGMFade { get; set; } = 1.0f;

		internal static readonly List<AudioInstance> Playing = new List<AudioInstance>();

		public static void PlayBGM(string path, bool loop) { BGMFade = 1.0f; }
		public static void StopBGM() { BGMFade = 1.0f; }

		public static void StopAllSFX(float fadeSeconds)
		{
			foreach (AudioInstance i in Playing.ToArray())
				if (fadeSeconds > 0) i.FadeOut(fadeSeconds); else i.Stop();
		}
	}

	/// <summary>One play of a sound. A looped one plays until stopped or faded out; a one-shot ends at once.</summary>
	public class AudioInstance
	{
		private readonly bool loop;
		private bool stopped;
		private float fadeStart = -1;

		public float Volume { get; set; }
		public float PlaybackRate { get; set; }
		public float FadeTimeTotal { get; private set; }

		internal AudioInstance(bool loop, float volume, float rate)
		{
			this.loop = loop;
			Volume = volume;
			PlaybackRate = rate;
			stopped = !loop;
			if (loop)
				AudioManager.Playing.Add(this);
		}

		/// <summary>The fade time left, from FadeTimeTotal down to 0.</summary>
		public float FadeTime { get { return fadeStart < 0 ? 0 : Math.Max(0, FadeTimeTotal - (Time.Clock - fadeStart)); } }

		public bool IsFadingOut() { return fadeStart >= 0 && IsPlaying(); }

		public bool IsPlaying()
		{
			if (!stopped && fadeStart >= 0 && FadeTime <= 0)
				Stop();
			return !stopped;
		}

		public void FadeOut(float seconds)
		{
			if (stopped) return;
			FadeTimeTotal = seconds;
			fadeStart = Time.Clock;
		}

		public void StopFadeOut() { fadeStart = -1; }

		public void Stop()
		{
			stopped = true;
			AudioManager.Playing.Remove(this);
		}
	}

	public class SoundEffect
	{
		public float Volume { get; set; }
		public int maxInstances = 8;
		public int count { get; private set; }
		private readonly float minRate, maxRate;
		private static readonly Random Rates = new Random(2);

		public SoundEffect(float volume, float minRate, float maxRate)
		{
			Volume = volume;
			this.minRate = minRate;
			this.maxRate = maxRate;
		}

		/// <summary>One clip, or with numberedSeries the clips path1.wav, path2.wav and on that exist.</summary>
		public SoundEffect(string path, float volume, float minRate, float maxRate, bool numberedSeries) : this(volume, minRate, maxRate)
		{
			if (numberedSeries) AddWAVs(path, 99); else AddWAV(path);
		}

		public void AddWAVs(string prefix, int maxCount)
		{
			for (int i = 1; i <= maxCount && System.IO.File.Exists(prefix + i + ".wav"); i++)
				count++;
		}

		public void AddWAV(string path)
		{
			if (System.IO.File.Exists(System.IO.Path.HasExtension(path) ? path : path + ".wav"))
				count++;
		}

		public AudioInstance PlayOneShot(bool loop = false)
		{
			float rate = minRate + (float)Rates.NextDouble() * (maxRate - minRate);
			return new AudioInstance(loop, Volume, rate);
		}
	}
}
