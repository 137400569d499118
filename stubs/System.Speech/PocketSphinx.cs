// Stand-in for the Windows speech platform: the decoder that recognition hands on to, Debian's pocketsphinx.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace System.Speech.Recognition
{
    internal sealed class PocketSphinx : IDisposable
    {
        public const string Model = "/usr/share/pocketsphinx/model/en-us";
        const string Library = "libpocketsphinx.so.3", Base = "libsphinxbase.so.3";
        IntPtr config, decoder;

        /// <summary>A decoder with the model's English language model, or with a JSGF grammar when one is given.</summary>
        public PocketSphinx(int postSpeechFrames, string jsgf)
        {
            string[] argv = { "x", "-logfn", "/dev/null", "-vad_postspeech", postSpeechFrames.ToString(CultureInfo.InvariantCulture) };
            config = cmd_ln_parse_r(IntPtr.Zero, ps_args(), argv.Length, argv, 1);
            if (config == IntPtr.Zero) throw new InvalidOperationException("pocketsphinx refused its settings.");
            ps_default_search_args(config);
            decoder = ps_init(config);
            if (decoder == IntPtr.Zero) throw new InvalidOperationException("pocketsphinx could not load its model.");
            if (jsgf != null && (ps_set_jsgf_string(decoder, "grammar", jsgf) != 0 || ps_set_search(decoder, "grammar") != 0))
                throw new InvalidOperationException("pocketsphinx refused the grammar.");
        }

        public void Start() => Check(ps_start_utt(decoder));

        /// <summary>Decodes 16 kHz mono samples; true while the decoder hears speech.</summary>
        public bool Process(short[] samples)
        {
            if (ps_process_raw(decoder, samples, (UIntPtr)samples.Length, 0, 0) < 0) throw new InvalidOperationException("pocketsphinx could not decode.");
            return ps_get_in_speech(decoder) != 0;
        }

        /// <summary>Ends the utterance; its hypothesis, probability and recognized words with their probabilities.</summary>
        public string End(out float confidence, List<float> words)
        {
            Check(ps_end_utt(decoder));
            IntPtr hypothesis = ps_get_hyp(decoder, out _);
            IntPtr logmath = ps_get_logmath(decoder);
            confidence = (float)logmath_exp(logmath, ps_get_prob(decoder));
            for (IntPtr segment = ps_seg_iter(decoder); segment != IntPtr.Zero; segment = ps_seg_next(segment))
            {
                // Fillers such as <s>, </s>, <sil> and [NOISE] are no words.
                string word = Marshal.PtrToStringAnsi(ps_seg_word(segment));
                if (word.StartsWith("<") || word.StartsWith("[")) continue;
                words.Add((float)logmath_exp(logmath, ps_seg_prob(segment, out _, out _, out _)));
            }
            return hypothesis == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(hypothesis).Trim();
        }

        static void Check(int code)
        {
            if (code < 0) throw new InvalidOperationException("pocketsphinx failed (" + code + ").");
        }

        public void Dispose()
        {
            // The decoder holds a reference of its own to the settings, so both are released.
            if (decoder != IntPtr.Zero) ps_free(decoder);
            if (config != IntPtr.Zero) cmd_ln_free_r(config);
            decoder = config = IntPtr.Zero;
        }

        [DllImport(Base)] static extern IntPtr cmd_ln_parse_r(IntPtr config, IntPtr definitions, int argc, string[] argv, int strict);
        [DllImport(Base)] static extern int cmd_ln_free_r(IntPtr config);
        [DllImport(Base)] static extern double logmath_exp(IntPtr logmath, int value);
        [DllImport(Library)] static extern IntPtr ps_args();
        [DllImport(Library)] static extern void ps_default_search_args(IntPtr config);
        [DllImport(Library)] static extern IntPtr ps_init(IntPtr config);
        [DllImport(Library)] static extern int ps_free(IntPtr decoder);
        [DllImport(Library)] static extern int ps_set_jsgf_string(IntPtr decoder, string name, string jsgf);
        [DllImport(Library)] static extern int ps_set_search(IntPtr decoder, string name);
        [DllImport(Library)] static extern int ps_start_utt(IntPtr decoder);
        [DllImport(Library)] static extern int ps_process_raw(IntPtr decoder, short[] data, UIntPtr samples, int noSearch, int fullUtterance);
        [DllImport(Library)] static extern byte ps_get_in_speech(IntPtr decoder);
        [DllImport(Library)] static extern int ps_end_utt(IntPtr decoder);
        [DllImport(Library)] static extern IntPtr ps_get_hyp(IntPtr decoder, out int score);
        [DllImport(Library)] static extern int ps_get_prob(IntPtr decoder);
        [DllImport(Library)] static extern IntPtr ps_get_logmath(IntPtr decoder);
        [DllImport(Library)] static extern IntPtr ps_seg_iter(IntPtr decoder);
        [DllImport(Library)] static extern IntPtr ps_seg_next(IntPtr segment);
        [DllImport(Library)] static extern IntPtr ps_seg_word(IntPtr segment);
        [DllImport(Library)] static extern int ps_seg_prob(IntPtr segment, out int acoustic, out int language, out int backoff);
    }
}
