/*
 * Turns text into WAV bytes with the Windows Runtime speech synthesizer, which it finds by name
 * through reflection. The first call to IsAvailable or Render runs Probe under the lock. Probe
 * looks up the synthesizer and the two conversion helpers, keeps their method handles, lists the
 * installed voices and creates one synthesizer. A failed probe sets CannotEver and a reason in
 * WhyNot, and later calls then return false or null without trying again. Render picks a voice by
 * gender, waits for the asynchronous result and copies the stream into a byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI
{
	/// <summary>
	/// Windows.Media.SpeechSynthesis, reached through reflection so that nothing is referenced on a Windows
	/// that does not have it.
	/// </summary>
	public sealed class OneCoreRenderer : IVoiceRenderer
	{
		/// <summary>
		/// These are assembly-qualified names, so the default loader can resolve them without a
		/// compile-time reference; it answers null when one cannot be loaded.
		/// </summary>
		private const string SynthesizerTypeName =
			"Windows.Media.SpeechSynthesis.SpeechSynthesizer, Windows.Media.SpeechSynthesis, ContentType=WindowsRuntime";
		private const string TaskExtensionsTypeName =
			"System.WindowsRuntimeSystemExtensions, System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
		private const string StreamExtensionsTypeName =
			"System.IO.WindowsRuntimeStreamExtensions, System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

		/// <summary>
		/// How long a render may take before it is given up.
		/// </summary>
		public static readonly TimeSpan RenderTimeout = TimeSpan.FromSeconds(15);

		/// <summary>
		/// The cast selects the other constructor, so the default type loader is used.
		/// </summary>
		public OneCoreRenderer() : this((Func<string, Type>)null) { }

		/// <summary>The types are looked up through this; null means Type.GetType.</summary>
		public OneCoreRenderer(Func<string, Type> loadType)
		{
			// Exceptions are swallowed here, so a type that fails to load reaches Probe as null
			// and is reported as a missing runtime.
			_loadType = loadType ?? (name => { try { return Type.GetType(name, false); } catch (Exception) { return null; } });
		}

		private readonly Func<string, Type> _loadType;
		private readonly object _gate = new object();
		/// <summary>
		/// This is set before the lookups run, so they happen at most once; after that, _cannotEver
		/// alone decides the answer.
		/// </summary>
		private bool _probed;
		private bool _cannotEver;
		private string _why = "";
		private object _synthesizer;
		private PropertyInfo _voiceProperty;
		private MethodInfo _synthesizeAsync;
		private MethodInfo _asTask;
		private MethodInfo _asStreamForRead;
		/// <summary>
		/// This is replaced only when the probe succeeds; Voices hands out a copy made under the
		/// lock.
		/// </summary>
		private List<OneCoreVoiceInfo> _voices = new List<OneCoreVoiceInfo>();

		/// <summary>What the last render actually used.</summary>
		public string LastVoiceName { get; private set; } = "";

		public string WhyNot
		{
			get
			{
				lock (_gate)
				{
					return _why;
				}
			}
		}

		public bool CannotEver
		{
			get
			{
				lock (_gate)
				{
					return _cannotEver;
				}
			}
		}

		public IReadOnlyList<OneCoreVoiceInfo> Voices
		{
			get
			{
				lock (_gate)
				{
					return _voices.ToList();
				}
			}
		}

		public bool IsAvailable
		{
			get
			{
				lock (_gate)
				{
					return Probe();
				}
			}
		}

		public byte[] Render(string text, VoiceGender gender)
		{
			if (String.IsNullOrWhiteSpace(text))
				return null;
			lock (_gate)
			{
				try
				{
					if (!Probe())
						return null;
					// When no voice matches, _cannotEver is also set, so from then on Probe
					// answers false for either gender.
					var voice = OneCoreVoiceChoice.Pick(_voices, gender);
					if (voice == null)
					{
						_cannotEver = true;
						_why = "no English " + (gender == VoiceGender.Male ? "male" : "female") + " OneCore voice is installed";
						return null;
					}
					_voiceProperty.SetValue(_synthesizer, voice.Handle);
					LastVoiceName = voice.DisplayName;
					var operation = _synthesizeAsync.Invoke(_synthesizer, new object[] { text });
					// AsTask turns the runtime's IAsyncOperation into a Task, so the wait can be
					// bounded by RenderTimeout; on a timeout null is returned.
					var task = (Task)_asTask.Invoke(null, new[] { operation });
					if (!task.Wait(RenderTimeout))
						return null;
					// Result is read through reflection because the Task's generic type is known
					// only at run time.
					var stream = task.GetType().GetProperty("Result").GetValue(task, null);
					if (stream == null)
						return null;
					try
					{
						using (var reader = (Stream)_asStreamForRead.Invoke(null, new[] { stream }))
						using (var copy = new MemoryStream())
						{
							reader.CopyTo(copy);
							return copy.ToArray();
						}
					}
					finally
					{
						(stream as IDisposable)?.Dispose();
					}
				}
				catch (Exception err)
				{
					// Reflection wraps a thrown exception in an outer one, so the inner message is
					// the one kept when there is one.
					_why = err.GetType().Name + ": " + (err.InnerException ?? err).Message;
					return null;
				}
			}
		}

		private bool Probe()
		{
			if (_probed)
				return !_cannotEver;
			_probed = true;
			try
			{
				var synthesizerType = _loadType(SynthesizerTypeName);
				var taskExtensionsType = _loadType(TaskExtensionsTypeName);
				var streamExtensionsType = _loadType(StreamExtensionsTypeName);
				if (synthesizerType == null || taskExtensionsType == null || streamExtensionsType == null)
					return Never("this Windows has no OneCore speech runtime (Windows 10 or later has)");

				_synthesizeAsync = synthesizerType.GetMethod("SynthesizeTextToStreamAsync", new[] { typeof(string) });
				_voiceProperty = synthesizerType.GetProperty("Voice");
				var allVoices = synthesizerType.GetProperty("AllVoices", BindingFlags.Public | BindingFlags.Static);
				if (_synthesizeAsync == null || _voiceProperty == null || allVoices == null)
					return Never("the OneCore speech runtime is not the shape this was written for");

				// The generic argument of the IAsyncOperation return type is the stream type
				// needed to close the generic AsTask method.
				var resultType = _synthesizeAsync.ReturnType.GetGenericArguments().FirstOrDefault();
				// AsTask has several overloads; this takes the generic one with one type parameter
				// whose single argument is an IAsyncOperation.
				var asTask = taskExtensionsType.GetMethods(BindingFlags.Public | BindingFlags.Static)
					.FirstOrDefault(m => m.Name == "AsTask" && m.IsGenericMethodDefinition
						&& m.GetGenericArguments().Length == 1 && TakesAsyncOperation(m.GetParameters()));
				var asStream = streamExtensionsType.GetMethods(BindingFlags.Public | BindingFlags.Static)
					.FirstOrDefault(m => m.Name == "AsStreamForRead" && m.GetParameters().Length == 1);
				if (resultType == null || asTask == null || asStream == null)
					return Never("the conversions between Windows Runtime and .NET streams are missing");

				_asTask = asTask.MakeGenericMethod(resultType);
				_asStreamForRead = asStream;

				var voices = new List<OneCoreVoiceInfo>();
				// Each voice is read by property name, and its gender is compared as the text of
				// its enum value.
				foreach (var raw in (System.Collections.IEnumerable)allVoices.GetValue(null, null))
				{
					var type = raw.GetType();
					voices.Add(new OneCoreVoiceInfo
					{
						DisplayName = Convert.ToString(type.GetProperty("DisplayName")?.GetValue(raw, null)),
						Language = Convert.ToString(type.GetProperty("Language")?.GetValue(raw, null)),
						IsMale = String.Equals(Convert.ToString(type.GetProperty("Gender")?.GetValue(raw, null)),
							"Male", StringComparison.OrdinalIgnoreCase),
						Handle = raw
					});
				}
				if (voices.Count == 0)
					return Never("Windows has no OneCore voice installed");
				_voices = voices;
				// The synthesizer is created last, so it exists only once every lookup has
				// succeeded.
				_synthesizer = Activator.CreateInstance(synthesizerType);
				return true;
			}
			catch (Exception err)
			{
				return Never(err.GetType().Name + ": " + (err.InnerException ?? err).Message);
			}
		}

		private static bool TakesAsyncOperation(ParameterInfo[] parameters)
		{
			// One argument, and it is an IAsyncOperation.
			if (parameters.Length != 1)
				return false;
			var argument = parameters[0].ParameterType;
			// The generic type definition is compared by name because the runtime type is never
			// referenced directly.
			return argument.IsGenericType && argument.GetGenericTypeDefinition().Name == "IAsyncOperation`1";
		}

		/// <summary>
		/// Never returns false, so Probe can return its result directly.
		/// </summary>
		private bool Never(string why)
		{
			_cannotEver = true;
			_why = why;
			return false;
		}
	}
}
