/*
 * Runs as a helper process that speaks text aloud, renders it to a wave file, or transcribes
 * speech, using System.Speech. Main announces readiness, then reads one JSON request per stdin
 * line and answers with JSON lines on stdout tagged with that request's id. One synthesizer and an
 * optional dictation recognizer are created once and reused for every request. Any failure,
 * including malformed or unknown requests, becomes one generic error reply, so the loop runs until
 * stdin closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text;
using System.Web.Script.Serialization;

internal static class BuiltinSpeechHost {
	static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

	/// <summary>
	/// Flushing after each line lets the reading process see every reply at once instead of when
	/// the buffer fills.
	/// </summary>
	static void Emit(object value) {
		Console.WriteLine(Json.Serialize(value));
		Console.Out.Flush();
	}

	/// <summary>
	/// A missing key yields the fallback. Present values, numbers included, are converted with the
	/// invariant culture.
	/// </summary>
	static string Text(Dictionary<string, object> data, string key, string fallback = "") {
		object value;
		if (!data.TryGetValue(key, out value)) return fallback;
		return Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	static int Main() {
		Console.InputEncoding = Encoding.UTF8;
		// UTF8Encoding(false) omits the byte-order mark, so the first JSON line carries no stray
		// prefix bytes.
		Console.OutputEncoding = new UTF8Encoding(false);
		using (var synth = new SpeechSynthesizer())
		{
			SpeechRecognitionEngine recognizer = null;
			try {
				try {
					ReadOnlyCollection<RecognizerInfo> recognizers = SpeechRecognitionEngine.InstalledRecognizers();
					// Prefers an English recognizer and otherwise takes the first installed one.
					// With none installed, recognizer stays null.
					RecognizerInfo info = recognizers.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "en") ?? recognizers.FirstOrDefault();
					if (info != null) {
						recognizer = new SpeechRecognitionEngine(info);
						recognizer.LoadGrammar(new DictationGrammar());
						recognizer.EndSilenceTimeout = TimeSpan.FromMilliseconds(300);
						recognizer.EndSilenceTimeoutAmbiguous = TimeSpan.FromMilliseconds(500);
					}
				} catch {
					// A setup failure leaves recognizer null, so synthesis still works and listen
					// requests get the error reply.
					if (recognizer != null) recognizer.Dispose();
					recognizer = null;
				}
				Emit(new { ready = true });
				string line;
				while ((line = Console.ReadLine()) != null) {
					// Set before parsing so later errors carry the id. A parse failure replies
					// with an empty id.
					string id = "";
					try {
						if (line.Length > 32768) throw new Exception();
						var data = Json.Deserialize<Dictionary<string, object>>(line);
						id = Text(data, "id", "");
						string mode = Text(data, "mode", "");
						if (mode == "warm") {
							Emit(new { id = id, ready = true });
							continue;
						}
						if (mode == "listen") {
							if (recognizer == null) throw new Exception();
							Stopwatch recognitionClock = Stopwatch.StartNew();
							// Captures this request's id and clock. It is detached in finally so
							// later requests emit no stale events.
							EventHandler<SpeechDetectedEventArgs> speechDetected = (sender, args) => Emit(new { id = id, type = "speech-detected", elapsedMs = recognitionClock.Elapsed.TotalMilliseconds });
							recognizer.SpeechDetected += speechDetected;
							try {
								string inputPath = Text(data, "inputPath", "");
								if (inputPath.Length > 0) recognizer.SetInputToWaveFile(inputPath); else recognizer.SetInputToDefaultAudioDevice();
								Emit(new { id = id, listening = true });
								// A null result, for example when nothing is recognized within 15
								// seconds, is reported as empty text.
								RecognitionResult result = recognizer.Recognize(TimeSpan.FromSeconds(15));
								Emit(new { id = id, text = result == null ? "" : result.Text });
							} finally { recognizer.SpeechDetected -= speechDetected; recognizer.SetInputToNull(); }
							continue;
						}
						if (mode == "speak" || mode == "file") {
							string phrase = Text(data, "text", "");
							if (phrase.Length > 12000) throw new Exception();
							double speed;
							if (!double.TryParse(Text(data, "speed", "1"), NumberStyles.Float, CultureInfo.InvariantCulture, out speed)) speed = 1;
							// Speed is clamped to 0.7–1.2, then (speed − 1) × 10 is truncated
							// toward zero. For example, 0.95 gives −0.5, which becomes rate 0.
							synth.Rate = Math.Max(-10, Math.Min(10, (int)((Math.Max(0.7, Math.Min(1.2, speed)) - 1) * 10)));
							// If no voice matches the hint, the ArgumentException is ignored and
							// the current voice stays.
							try { synth.SelectVoiceByHints(Text(data, "voice", "") == "male" ? VoiceGender.Male : VoiceGender.Female); } catch (ArgumentException) { }
							if (mode == "file") synth.SetOutputToWaveFile(Text(data, "path", "")); else synth.SetOutputToDefaultAudioDevice();
							Stopwatch speechClock = Stopwatch.StartNew();
							EventHandler<SpeakStartedEventArgs> started = (sender, args) => Emit(new { id = id, type = "synthesis-started", elapsedMs = speechClock.Elapsed.TotalMilliseconds });
							synth.SpeakStarted += started;
							try { synth.Speak(phrase); } finally { synth.SpeakStarted -= started; synth.SetOutputToNull(); }
							Emit(new { id = id, ready = true });
							continue;
						}
						// Unknown modes fall through to the same generic error reply.
						throw new Exception();
					} catch (Exception) { Emit(new { id = id, error = "Built-in speech unavailable. Check your speech language and microphone in Voice settings." }); }
				}
			} finally { if (recognizer != null) recognizer.Dispose(); }
		}
		return 0;
	}
}
