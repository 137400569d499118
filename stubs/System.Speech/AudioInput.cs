// Stand-in for the Windows speech platform: the recognizer's input, read in the input's own format and
// converted to the 16 kHz mono samples that the decoder takes.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Speech.AudioFormat;
using System.Text;
using System.Threading;

namespace System.Speech.Recognition
{
    internal sealed class AudioInput : IDisposable
    {
        readonly Stream stream;
        readonly bool owned, live;
        long left;
        readonly Stopwatch clock = new Stopwatch();
        long delivered;
        double position;
        int previous;
        public readonly SpeechAudioFormatInfo Format;

        /// <summary>Raw 16-bit PCM in the given format; a live input runs in real time and goes on in silence.</summary>
        public AudioInput(Stream stream, SpeechAudioFormatInfo format, bool owned, long length = long.MaxValue, bool live = false)
        {
            if (format.BitsPerSample != 16) throw new FormatException("Only 16-bit PCM audio is supported.");
            this.stream = stream; Format = format; this.owned = owned; left = length; this.live = live;
        }

        /// <summary>The data of a 16-bit PCM WAV file, of any rate and channel count.</summary>
        public static AudioInput Wave(string path, bool live)
        {
            FileStream file = File.OpenRead(path);
            try
            {
                BinaryReader reader = new BinaryReader(file);
                bool riff = Tag(reader) == "RIFF";
                reader.ReadInt32();
                if (!riff || Tag(reader) != "WAVE") throw new FormatException(path + " is not a WAV file.");
                SpeechAudioFormatInfo format = null;
                while (true)
                {
                    string tag = Tag(reader);
                    uint size = reader.ReadUInt32();
                    if (tag == "data" && format != null) return new AudioInput(file, format, true, Math.Min(size, file.Length - file.Position), live);
                    byte[] chunk = reader.ReadBytes((int)(size + size % 2));
                    if (tag == "fmt " && chunk.Length >= 16)
                    {
                        if (BitConverter.ToInt16(chunk, 0) != 1) throw new FormatException(path + " is not PCM audio.");
                        format = new SpeechAudioFormatInfo(BitConverter.ToInt32(chunk, 4), (AudioBitsPerSample)BitConverter.ToInt16(chunk, 14), (AudioChannel)BitConverter.ToInt16(chunk, 2));
                    }
                }
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        static string Tag(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

        /// <summary>Fills the buffer as far as the input goes; 0 at its end.</summary>
        public int Read(byte[] buffer)
        {
            int count = 0;
            while (count < buffer.Length && left > 0)
            {
                int read = stream.Read(buffer, count, (int)Math.Min(buffer.Length - count, left));
                if (read <= 0) break;
                count += read; left -= read;
            }
            if (!live) return count;
            Array.Clear(buffer, count, buffer.Length - count);
            clock.Start();
            delivered += buffer.Length;
            long wait = delivered * 1000 / (Format.SamplesPerSecond * Format.BlockAlign) - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
            return buffer.Length;
        }

        /// <summary>The buffer as 16 kHz mono: channels averaged, samples interpolated.</summary>
        public short[] ToDecoder(byte[] buffer)
        {
            int frames = buffer.Length / Format.BlockAlign;
            double step = Format.SamplesPerSecond / 16000.0;
            List<short> samples = new List<short>();
            for (; position < frames - 1; position += step)
            {
                int at = (int)Math.Floor(position);
                double fraction = position - at;
                samples.Add((short)Math.Round(Mono(buffer, at) * (1 - fraction) + Mono(buffer, at + 1) * fraction));
            }
            if (frames > 0)
            {
                position -= frames;
                previous = Mono(buffer, frames - 1);
            }
            return samples.ToArray();
        }

        // Frame -1 is the last of the previous buffer.
        int Mono(byte[] buffer, int frame)
        {
            if (frame < 0) return previous;
            int sum = 0;
            for (int channel = 0; channel < Format.ChannelCount; channel++) sum += BitConverter.ToInt16(buffer, frame * Format.BlockAlign + channel * 2);
            return sum / Format.ChannelCount;
        }

        public void Dispose()
        {
            if (owned) stream.Dispose();
        }
    }
}
