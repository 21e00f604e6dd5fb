using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI
{
	/// <summary>
	/// A line of text to be spoken, with the voice and volume to speak it in.
	/// </summary>
	public sealed class VoiceRequest
	{
		public string Text;
		public VoiceGender Gender;
		public int Volume = 75;

		/// <summary>
		/// Asked just before the line is spoken: is it still wanted. Null means always.
		/// </summary>
		public Func<bool> StillWanted;
	}

	/// <summary>
	/// Speaks voice requests through the OneCore voice on a background thread, and hands them to the old
	/// voice when that cannot be done.
	/// </summary>
	public sealed class OneCoreVoice
	{
		public OneCoreVoice(IVoiceRenderer renderer, Action<byte[], int> play, Func<bool> muted = null,
			Func<bool> enabled = null, Action<string> log = null)
		{
			// A null renderer or player throws here, and the other three fall back to defaults.
			_renderer = renderer ?? throw new ArgumentNullException("renderer");
			_play = play ?? throw new ArgumentNullException("play");
			// The default reads the global mute flag on every call, so a change takes effect on
			// the next line.
			_muted = muted ?? (() => GuiEnvironment.MuteSounds);
			_enabled = enabled ?? SettingIsOn;
			// A logger that throws is swallowed, so logging can never stop speech.
			_log = log ?? (line => { try { SupportUploadLogger.Log(line); } catch (Exception) { } });
		}

		private static readonly object SharedGate = new object();
		private static OneCoreVoice _shared;

		/// <summary>
		/// The one the program speaks through, made with the wav player the first time it is asked for.
		/// </summary>
		public static OneCoreVoice Shared
		{
			get
			{
				lock (SharedGate)
				{
					// The instance is built under the lock, so two threads cannot each make one.
					// Setting null makes the next read build a fresh one.
					return _shared ?? (_shared = new OneCoreVoice(new OneCoreRenderer(), WavPlayback.Play));
				}
			}
			set
			{
				lock (SharedGate)
				{
					_shared = value;
				}
			}
		}

		/// <summary>
		/// False only when the ONECORE_VOICE setting says ENABLED="NO".
		/// </summary>
		public static bool SettingIsOn()
		{
			try
			{
				var nodes = GuiEnvironment.XmlConfig;
				// Only the word NO, in any case, turns it off. With no config at all it is on.
				return nodes == null || !String.Equals(
					CyleNia.XML.XmlHelper.Property(CyleNia.XML.XmlHelper.Node(nodes, "ONECORE_VOICE"), "ENABLED", "YES"),
					"NO", StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				// A config that cannot be read counts as on.
				return true;
			}
		}

		/// <summary>
		/// The most lines kept waiting; the oldest are dropped beyond this.
		/// </summary>
		public const int MaxPending = 3;

		/// <summary>
		/// This many failures in a row and the OneCore voice is given up for the session.
		/// </summary>
		public const int FailuresBeforeDisabled = 3;

		private readonly IVoiceRenderer _renderer;
		private readonly Action<byte[], int> _play;
		private readonly Func<bool> _muted;
		private readonly Func<bool> _enabled;
		private readonly Action<string> _log;
		private readonly object _gate = new object();
		private readonly LinkedList<Pending> _pending = new LinkedList<Pending>();
		private bool _working;
		private bool _disabled;
		private int _failures;

		/// <summary>
		/// Queue a line to be spoken. False means it should be said the old way.
		///
		/// The same line twice while it is still waiting counts once.
		/// </summary>
		public bool TrySpeak(VoiceRequest request, Action<VoiceRequest> fallback)
		{
			if (request == null || String.IsNullOrWhiteSpace(request.Text))
				return false;
			// This is asked on every call, so changing the setting takes effect without a restart.
			if (!_enabled())
				return false;
			lock (_gate)
			{
				if (_disabled)
					return false;
				// The match is exact and case-sensitive. A duplicate gets true but is not stored,
				// so its fallback, gender and volume are never used.
				foreach (var kvp in _pending)
					if (kvp.Request.Text == request.Text)
						return true;
				_pending.AddLast(new Pending() { Request = request, Fallback = fallback });
				// Lines dropped here are neither spoken nor passed to their fallback. For example,
				// when a fourth line arrives, the oldest waiting one is lost.
				while (_pending.Count > MaxPending)
					_pending.RemoveFirst();
				// There is at most one worker. _working and the queue change under the same lock,
				// so a line added while the worker is leaving starts a new thread.
				if (!_working)
				{
					_working = true;
					new Thread(Work) { IsBackground = true, Name = "OneCore voice" }.Start();
				}
			}
			return true;
		}

		/// <summary>True once it has given up.</summary>
		public bool Disabled
		{
			get
			{
				lock (_gate)
				{
					return _disabled;
				}
			}
		}

		/// <summary>The lines waiting to be said.</summary>
		public int PendingCount
		{
			get
			{
				lock (_gate)
				{
					return _pending.Count;
				}
			}
		}

		/// <summary>
		/// A RIFF WAVE, and one that is more than just a header.
		/// </summary>
		public static bool IsWav(byte[] bytes)
		{
			// Forty-four bytes is the plain WAV header, so anything that size or smaller has no
			// sound in it.
			return bytes != null && bytes.Length > 44
				&& bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F'
				&& bytes[8] == 'W' && bytes[9] == 'A' && bytes[10] == 'V' && bytes[11] == 'E';
		}

		private void Work()
		{
			while (true)
			{
				Pending item;
				lock (_gate)
				{
					// The queue is found empty and _working is cleared in one lock, so TrySpeak
					// cannot add a line this thread then misses.
					if (_pending.Count == 0)
					{
						_working = false;
						return;
					}
					item = _pending.First.Value;
					_pending.RemoveFirst();
				}
				try
				{
					// Anything thrown is caught, so the thread never dies. If it died, _working
					// would stay true and nothing would be spoken again.
					SayOne(item);
				}
				catch (Exception err)
				{
					Log("OneCoreVoice - could not say a text: " + err.GetType().Name + ": " + err.Message);
				}
			}
		}

		private void SayOne(Pending item)
		{
			// A muted line is dropped, not handed to the old voice.
			if (_muted())
				return;
			if (!Wanted(item))
				return;
			// After giving up, lines already waiting still reach the old voice.
			if (Disabled)
			{
				SayTheOldWay(item);
				return;
			}
			byte[] wav = null;
			try
			{
				wav = _renderer.Render(item.Request.Text, item.Request.Gender);
			}
			catch (Exception err)
			{
				Log("OneCoreVoice - the voice could not be made: " + err.GetType().Name + ": " + err.Message);
			}
			if (!IsWav(wav))
			{
				// A renderer that can never work gives up at once, without waiting for three
				// failures.
				if (_renderer.CannotEver)
					Disable("it cannot be made on this computer");
				Failed(item);
				return;
			}
			// Rendering can take up to the renderer's timeout, so mute and wanted are checked
			// again.
			if (_muted() || !Wanted(item))
				return;
			try
			{
				_play(wav, item.Request.Volume);
				lock (_gate)
				{
					// The count resets only after a full play, so only failures in a row add up.
					_failures = 0;
				}
			}
			catch (Exception err)
			{
				Log("OneCoreVoice - the sound could not be played: " + err.GetType().Name + ": " + err.Message);
				Failed(item);
			}
		}

		private static bool Wanted(Pending item)
		{
			var wanted = item.Request.StillWanted;
			// A StillWanted that throws counts as wanted.
			try { return wanted == null || wanted(); }
			catch (Exception) { return true; }
		}

		private void Failed(Pending item)
		{
			var gaveUp = false;
			lock (_gate)
			{
				_failures++;
				// gaveUp is set only on the change, and Disable is called outside the lock.
				if (_failures >= FailuresBeforeDisabled && !_disabled)
				{
					gaveUp = true;
				}
			}
			if (gaveUp)
				Disable("it failed " + FailuresBeforeDisabled + " times in a row");
			// Every failed line still goes to the old voice, so it is not lost.
			SayTheOldWay(item);
		}

		private void SayTheOldWay(Pending item)
		{
			try
			{
				if (item.Fallback != null)
					item.Fallback(item.Request);
			}
			catch (Exception err)
			{
				Log("OneCoreVoice - the old voice could not say it either: " + err.GetType().Name + ": " + err.Message);
			}
		}

		private void Disable(string why)
		{
			var first = false;
			lock (_gate)
			{
				// Only the first call logs.
				first = !_disabled;
				_disabled = true;
			}
			if (first)
				Log("OneCoreVoice - given up for this session, the old voice speaks: " + why);
		}

		private void Log(string line)
		{
			try { _log(line); } catch (Exception) { }
		}

		private sealed class Pending
		{
			public VoiceRequest Request;
			public Action<VoiceRequest> Fallback;
		}
	}

	/// <summary>
	/// A WAV played the whole way, with the caller held until it has been.
	/// </summary>
	public static class WavPlayback
	{
		/// <summary>The length of the WAV; throws if it has no samples.</summary>
		public static TimeSpan Check(byte[] wav)
		{
			if (wav == null)
				throw new ArgumentNullException("wav");
			using (var stream = new MemoryStream(wav))
			using (var reader = new WaveFileReader(stream))
			using (var samples = new WaveChannel32(reader))
			{
				// One buffer is read to prove there are samples after the header.
				var one = new byte[4096];
				if (samples.Read(one, 0, one.Length) <= 0)
					throw new InvalidDataException("the WAV has no samples in it");
				return reader.TotalTime;
			}
		}

		/// <param name="volume">0 to 100.</param>
		public static void Play(byte[] wav, int volume)
		{
			if (wav == null)
				throw new ArgumentNullException("wav");
			using (var stream = new MemoryStream(wav))
			using (var reader = new WaveFileReader(stream))
			using (var samples = new WaveChannel32(reader))
			using (var device = new WaveOutEvent())
			using (var finished = new ManualResetEventSlim(false))
			{
				// Volume is clamped, then scaled: 75 gives 0.75, 150 gives 1.0, and -5 gives 0.
				samples.Volume = Math.Max(0, Math.Min(100, volume)) / 100.0f;
				// With padding on, WaveChannel32 returns silence forever and PlaybackStopped never
				// fires.
				samples.PadWithZeroes = false;
				device.PlaybackStopped += (s, e) => finished.Set();
				device.Init(samples);
				device.Play();
				// The wait is bounded at the length plus 5 s, so a device that never reports a
				// stop cannot hold the worker for good.
				finished.Wait(reader.TotalTime + TimeSpan.FromSeconds(5));
				// This stops playback if the wait timed out.
				device.Stop();
			}
		}
	}

	/// <summary>
	/// Limits how many lines are spoken in a burst, and counts the ones left out.
	/// </summary>
	public sealed class SoundBurstGovernor
	{
		/// <summary>
		/// This is a token bucket: three lines at once, then one more every 2 s. A burst of 5 at
		/// t=0 says 3 and counts 2. One second later there is half a token.
		/// </summary>
		public const int Capacity = 3;
		public static readonly TimeSpan RefillEvery = TimeSpan.FromSeconds(2);
		public static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(1500);
		public static readonly TimeSpan CueSpacing = TimeSpan.FromSeconds(1);
		public static readonly TimeSpan CountEvery = TimeSpan.FromSeconds(6);

		public SoundBurstGovernor(Func<DateTime> now = null, Action<TimeSpan, Action> later = null)
		{
			_now = now ?? (() => DateTime.UtcNow);
			_later = later ?? DefaultLater;
		}

		private readonly Func<DateTime> _now;
		private readonly Action<TimeSpan, Action> _later;
		private readonly object _gate = new object();
		private double _tokens = Capacity;
		private DateTime _refilledAt = DateTime.MinValue;
		private DateTime _lastRequest = DateTime.MinValue;
		private DateTime _lastCue = DateTime.MinValue;
		private int _left;
		private Action<string> _say;
		private bool _watching;
		// When the first of the lines that were not said was left out.
		private DateTime _leftSince = DateTime.MinValue;

		private static void DefaultLater(TimeSpan delay, Action what)
		{
			Timer timer = null;
			timer = new Timer(state =>
			{
				// The one-shot timer disposes itself before running the action.
				try { timer.Dispose(); } catch (Exception) { }
				what();
			}, null, delay, Timeout.InfiniteTimeSpan);
		}

		/// <summary>How many lines have been left out since the count was last said.</summary>
		public int Left
		{
			get
			{
				lock (_gate)
				{
					return _left;
				}
			}
		}

		/// <summary>Say these, in order, as far as the limit allows; the rest are counted.</summary>
		public void Speak(IReadOnlyList<string> texts, Action<string> say)
		{
			if (texts == null || texts.Count == 0 || say == null)
				return;
			var pass = new List<string>();
			lock (_gate)
			{
				var t = _now();
				Refill(t);
				// Every call, even an all-blank one, restarts the quiet period.
				_lastRequest = t;
				foreach (var text in texts)
				{
					if (String.IsNullOrWhiteSpace(text))
						continue;
					// Tokens can be fractional, and a line needs a whole one.
					if (_tokens >= 1)
					{
						_tokens -= 1;
						pass.Add(text);
					}
					else
					{
						if (_left == 0)
							_leftSince = t;
						_left++;
					}
				}
				// In a long burst the count is said inline at most every 6 s, and that line costs
				// no token. If lines have been skipped since t=0, a request at t=6 adds "and N
				// more".
				if (_left > 0 && t - _leftSince >= CountEvery)
				{
					pass.Add("and " + _left + " more");
					_left = 0;
				}
				if (_left > 0)
				{
					// The latest say is the one the count is later spoken through.
					_say = say;
					Watch();
				}
			}
			// say runs outside the lock, so a slow or re-entering say blocks no other caller. Its
			// exceptions reach the caller after the counts are already updated.
			foreach (var text in pass)
				say(text);
		}

		/// <summary>True at most once a second.</summary>
		public bool Cue()
		{
			lock (_gate)
			{
				var t = _now();
				// _lastCue starts at MinValue, so the first call is always true.
				if (t - _lastCue < CueSpacing)
					return false;
				_lastCue = t;
				return true;
			}
		}

		private void Refill(DateTime t)
		{
			// A clock that goes back adds nothing but still moves _refilledAt. For example, 1 s
			// after the last refill adds 0.5 tokens, capped at 3.
			if (_refilledAt != DateTime.MinValue && t > _refilledAt)
				_tokens = Math.Min(Capacity, _tokens + (t - _refilledAt).TotalSeconds / RefillEvery.TotalSeconds);
			else if (_refilledAt == DateTime.MinValue)
				_tokens = Capacity;
			_refilledAt = t;
		}

		private void Watch()
		{
			// Only one timer is pending at a time.
			if (_watching)
				return;
			_watching = true;
			_later(Quiet, OnQuiet);
		}

		private void OnQuiet()
		{
			var left = 0;
			Action<string> say = null;
			var wait = TimeSpan.Zero;
			lock (_gate)
			{
				_watching = false;
				var quiet = _now() - _lastRequest;
				// Requests kept coming, so it waits out the rest. A request 0.5 s ago means 1 s
				// more.
				if (quiet < Quiet)
				{
					_watching = true;
					wait = Quiet - quiet;
				}
				else
				{
					left = _left;
					say = _say;
					_left = 0;
					_say = null;
				}
			}
			if (wait > TimeSpan.Zero)
			{
				_later(wait, OnQuiet);
				return;
			}
			if (left > 0 && say != null)
			{
				try
				{
					say("and " + left + " more");
				}
				catch (Exception) { }
			}
		}
	}
}
