// Stand-in for the Windows speech platform: speech synthesis handed on to Debian's espeak-ng.
using System.Diagnostics;
using System.Text;

namespace System.Speech.Synthesis
{
    public enum VoiceGender { NotSet, Male, Female, Neutral }

    /// <summary>
    /// The platform's arguments carry the prompt being spoken, but these carry nothing.
    /// </summary>
    public class SpeakStartedEventArgs : EventArgs { }

    public sealed class SpeechSynthesizer : IDisposable
    {
        string voice = "en-us";
        // The WAV file that espeak-ng writes; null drops the speech.
        string output;

        /// <summary>-10..10: 175 words a minute at 0, times 3^(Rate/10).</summary>
        public int Rate { get; set; }

        public event EventHandler<SpeakStartedEventArgs> SpeakStarted;

        public void SelectVoiceByHints(VoiceGender gender) =>
            voice = gender == VoiceGender.Male ? "en-us+m3" : gender == VoiceGender.Female ? "en-us+f3" : "en-us";

        public void SetOutputToWaveFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("A wave file path is needed.", nameof(path));
            output = path;
        }

        /// <summary>The stand-in speaker: the WAV file named by STUB_SPEAKER.</summary>
        public void SetOutputToDefaultAudioDevice()
        {
            string speaker = Environment.GetEnvironmentVariable("STUB_SPEAKER");
            if (string.IsNullOrEmpty(speaker)) throw new InvalidOperationException("No audio output device (STUB_SPEAKER is not set).");
            output = speaker;
        }

        public void SetOutputToNull() => output = null;

        public void Speak(string text)
        {
            SpeakStarted?.Invoke(this, new SpeakStartedEventArgs());
            int wordsPerMinute = (int)Math.Round(175 * Math.Pow(3, Math.Max(-10, Math.Min(10, Rate)) / 10.0));
            ProcessStartInfo start = new ProcessStartInfo("espeak-ng",
                "--stdin -v " + voice + " -s " + wordsPerMinute + (output == null ? " -q" : " -w \"" + output + "\""))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true,
            };
            using (Process espeak = Process.Start(start))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                espeak.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                espeak.StandardInput.Close();
                string error = espeak.StandardError.ReadToEnd();
                espeak.WaitForExit();
                if (espeak.ExitCode != 0) throw new InvalidOperationException("espeak-ng failed: " + error);
            }
        }

        /// <summary>
        /// Dispose does nothing here, unlike the platform's, which releases the synthesizer; each
        /// Speak here waits for its own espeak-ng process to exit.
        /// </summary>
        public void Dispose() { }
    }
}
