// Stand-in for the Windows speech platform: speech recognition handed on to Debian's pocketsphinx.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Speech.AudioFormat;
using System.Speech.Recognition.SrgsGrammar;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Single, Multiple }

    public class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; }
    }

    public class Grammar
    {
        // The JSGF grammar, and each alternative lower-cased with its text as the document writes it; null for dictation.
        internal readonly string Jsgf;
        internal readonly Dictionary<string, string> Phrases;

        internal Grammar() { }

        public Grammar(SrgsDocument document)
        {
            // Only the root rule's alternatives are read, each as a literal phrase, unlike the
            // platform, which compiles the whole SRGS document.
            Phrases = document.Root.Alternatives.Items.ToDictionary(item => item.Text.ToLowerInvariant(), item => item.Text);
            Jsgf = "#JSGF V1.0;\ngrammar document;\npublic <" + document.Root.Id + "> = " + string.Join(" | ", Phrases.Keys) + ";\n";
        }
    }

    /// <summary>Free speech, decoded with the model's English language model.</summary>
    public class DictationGrammar : Grammar
    {
        public DictationGrammar() { }
    }

    public class RecognizedWordUnit
    {
        /// <summary>
        /// A word here carries only its confidence, while the platform's word unit also gives its
        /// text and pronunciation.
        /// </summary>
        internal RecognizedWordUnit(float confidence) { Confidence = confidence; }
        public float Confidence { get; }
    }

    public class RecognizedAudio
    {
        readonly byte[] data;

        internal RecognizedAudio(SpeechAudioFormatInfo format, byte[] data) { Format = format; this.data = data; }

        public SpeechAudioFormatInfo Format { get; }
        public TimeSpan Duration => TimeSpan.FromSeconds((double)data.Length / (Format.SamplesPerSecond * Format.BlockAlign));

        /// <summary>Writes the raw audio, with no header.</summary>
        public void WriteToAudioStream(Stream stream) => stream.Write(data, 0, data.Length);
    }

    public class RecognitionResult
    {
        internal RecognitionResult(string text, float confidence, IList<RecognizedWordUnit> words, RecognizedAudio audio)
        {
            Text = text; Confidence = confidence; Words = new ReadOnlyCollection<RecognizedWordUnit>(words); Audio = audio;
        }

        public string Text { get; }
        public float Confidence { get; }
        public ReadOnlyCollection<RecognizedWordUnit> Words { get; }
        public RecognizedAudio Audio { get; }
    }

    /// <summary>
    /// The platform's arguments give the audio position where speech began, but these give nothing.
    /// </summary>
    public class SpeechDetectedEventArgs : EventArgs { }

    public class RecognitionEventArgs : EventArgs
    {
        internal RecognitionEventArgs(RecognitionResult result) { Result = result; }
        public RecognitionResult Result { get; }
    }

    public class SpeechRecognizedEventArgs : RecognitionEventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result) : base(result) { }
    }

    public class SpeechRecognitionRejectedEventArgs : RecognitionEventArgs
    {
        internal SpeechRecognitionRejectedEventArgs(RecognitionResult result) : base(result) { }
    }

    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error, bool cancelled, bool inputStreamEnded) : base(error, cancelled, null)
        {
            InputStreamEnded = inputStreamEnded;
        }

        public bool InputStreamEnded { get; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        Grammar grammar;
        AudioInput input;
        PocketSphinx decoder;
        int decoderFrames;
        Thread worker;
        volatile bool cancelled;

        /// <summary>
        /// The recognizer argument is ignored, and every engine here decodes with pocketsphinx's
        /// English model, while the platform builds the engine that the argument names.
        /// </summary>
        public SpeechRecognitionEngine(RecognizerInfo recognizer) { }

        /// <summary>One English recognizer when pocketsphinx's model is installed, none otherwise.</summary>
        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() => new ReadOnlyCollection<RecognizerInfo>(
            Directory.Exists(PocketSphinx.Model) ? new[] { new RecognizerInfo(new CultureInfo("en-US")) } : new RecognizerInfo[0]);

        /// <summary>The silence that ends an utterance.</summary>
        public TimeSpan EndSilenceTimeout { get; set; } = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Stored but never read in this stub, while the platform applies it to ambiguous input.
        /// </summary>
        public TimeSpan EndSilenceTimeoutAmbiguous { get; set; }

        public event EventHandler<SpeechDetectedEventArgs> SpeechDetected;
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<SpeechRecognitionRejectedEventArgs> SpeechRecognitionRejected;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        /// <summary>
        /// A later grammar replaces the earlier one here, unlike the platform, which keeps every
        /// loaded grammar active together.
        /// </summary>
        public void LoadGrammar(Grammar grammar)
        {
            this.grammar = grammar;
            decoder?.Dispose();
            decoder = null;
        }

        public void SetInputToWaveFile(string path) => SetInput(AudioInput.Wave(path, false));

        public void SetInputToAudioStream(Stream stream, SpeechAudioFormatInfo format) => SetInput(new AudioInput(stream, format, false));

        /// <summary>The stand-in microphone: the WAV file named by STUB_MICROPHONE in real time, then silence.</summary>
        public void SetInputToDefaultAudioDevice()
        {
            string microphone = Environment.GetEnvironmentVariable("STUB_MICROPHONE");
            if (string.IsNullOrEmpty(microphone)) throw new InvalidOperationException("No audio input device (STUB_MICROPHONE is not set).");
            SetInput(AudioInput.Wave(microphone, true));
        }

        public void SetInputToNull() => SetInput(null);

        void SetInput(AudioInput next)
        {
            input?.Dispose();
            input = next;
        }

        /// <summary>The first utterance's result; null when no speech begins within the timeout, the input ends first, or the result is rejected.</summary>
        public RecognitionResult Recognize(TimeSpan initialSilenceTimeout)
        {
            cancelled = false;
            RecognitionResult result = Utterance(initialSilenceTimeout, out _);
            return result == null || result.Text.Length == 0 ? null : result;
        }

        /// <summary>Decodes on a background thread, one utterance or many, until cancelled or the input ends.</summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            if (input == null) throw new InvalidOperationException("No input is set.");
            cancelled = false;
            worker = new Thread(() =>
            {
                Exception error = null;
                bool ended = false;
                try
                {
                    do Utterance(TimeSpan.MaxValue, out ended);
                    while (mode == RecognizeMode.Multiple && !ended && !cancelled);
                }
                catch (Exception failure) { error = failure; }
                RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(error, cancelled, ended));
            }) { IsBackground = true, Name = "Speech recognition" };
            worker.Start();
        }

        /// <summary>Stops background recognition without waiting for it, so a handler may call it.</summary>
        public void RecognizeAsyncCancel() => cancelled = true;

        /// <summary>Decodes the input in 20 ms chunks until an utterance ends (its result), or null when the
        /// input ends, recognition is cancelled, or no speech begins within initialSilence.</summary>
        RecognitionResult Utterance(TimeSpan initialSilence, out bool ended)
        {
            if (input == null) throw new InvalidOperationException("No input is set.");
            int frames = (int)(EndSilenceTimeout.TotalMilliseconds / 10);
            if (decoder == null || frames != decoderFrames)
            {
                decoder?.Dispose();
                decoder = null;
                decoder = new PocketSphinx(frames, grammar?.Jsgf);
                decoderFrames = frames;
            }
            int bytesPerSecond = input.Format.SamplesPerSecond * input.Format.BlockAlign;
            byte[] chunk = new byte[Math.Max(1, input.Format.SamplesPerSecond / 50) * input.Format.BlockAlign];
            // The last half second before speech is detected, which the result's audio begins with.
            Queue<byte[]> before = new Queue<byte[]>();
            MemoryStream audio = null;
            long silence = 0;
            ended = false;
            decoder.Start();
            while (!cancelled)
            {
                int count = input.Read(chunk);
                if (count == 0)
                {
                    ended = true;
                    break;
                }
                byte[] bytes = new byte[count];
                Buffer.BlockCopy(chunk, 0, bytes, 0, count);
                bool speech = decoder.Process(input.ToDecoder(bytes));
                if (audio != null)
                {
                    audio.Write(bytes, 0, count);
                    if (!speech) return Result(audio);
                }
                else
                {
                    before.Enqueue(bytes);
                    while (before.Count > 25) before.Dequeue();
                    if (speech)
                    {
                        audio = new MemoryStream();
                        foreach (byte[] earlier in before) audio.Write(earlier, 0, earlier.Length);
                        SpeechDetected?.Invoke(this, new SpeechDetectedEventArgs());
                    }
                    else if ((silence += count) >= initialSilence.TotalSeconds * bytesPerSecond) break;
                }
            }
            if (ended && audio != null) return Result(audio);
            decoder.End(out _, new List<float>());
            return null;
        }

        RecognitionResult Result(MemoryStream audio)
        {
            List<float> words = new List<float>();
            string text = decoder.End(out float confidence, words);
            if (grammar?.Phrases != null && grammar.Phrases.TryGetValue(text, out string written)) text = written;
            RecognitionResult result = new RecognitionResult(text, confidence,
                words.Select(word => new RecognizedWordUnit(word)).ToList(), new RecognizedAudio(input.Format, audio.ToArray()));
            if (text.Length > 0) SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(result));
            else SpeechRecognitionRejected?.Invoke(this, new SpeechRecognitionRejectedEventArgs(result));
            return result;
        }

        public void Dispose()
        {
            // Background recognition still running stops without reporting to handlers that may be gone.
            cancelled = true;
            RecognizeCompleted = null;
            if (worker != null && worker != Thread.CurrentThread) worker.Join();
            decoder?.Dispose();
            decoder = null;
            SetInput(null);
        }
    }
}
