/*
 * Runs a command-line wake-word listener that writes one JSON object per line to standard output
 * and ends with an exit code: 0 on success, 2 for unknown arguments, a malformed WAV file or no
 * installed recognizer, and 3 for capture, engine or timeout failures. With --segment-input, a 16
 * kHz mono 16-bit WAV file is cut into candidate phrases by WakeSegmenter. With --enroll and no
 * --input, WakeAudio captures the microphone and the first segmented phrase is emitted. All other
 * modes run a System.Speech recognizer with a small SRGS grammar over a WAV file (--input), the
 * default device, or WakeAudio (--personalized), which both streams PCM to the engine and feeds
 * its own segmenter. Recognition handlers set shared locals that Main reads only after a
 * completion event fires.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Speech.Recognition.SrgsGrammar;
using System.Threading;

/// <summary>
/// Listens for the wake phrase, checks speech support, records enrollment
/// samples or segments a recorded file, and reports results as JSON lines.
/// </summary>
internal static class HeliosWakeWord
{
    /// <summary>
    /// Serialises output because lines can come from the main thread, engine event threads and the
    /// capture pump thread at once.
    /// </summary>
    static readonly object OutputLock = new object();

    static void Emit(string json)
    {
        lock (OutputLock)
        {
            // Each message must stay on one whole line, and the flush makes it visible to a
            // reading process straight away rather than when the buffer fills.
            Console.WriteLine(json);
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// A wake needs one of the two exact phrases, ignoring case, an overall confidence of at least
    /// 0.70, and exactly two words each scoring at least 0.70. For example, "hey nova" at 0.82 with
    /// word scores 0.90 and 0.71 passes, while scores of 0.90 and 0.69 fail.
    /// </summary>
    static bool AcceptWake(string text, float confidence, float[] words) =>
        (string.Equals(text, "Hey Nova", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "Hey Noah", StringComparison.OrdinalIgnoreCase))
            && confidence >= 0.70F
            && words.Length == 2
            && words.All(score => score >= 0.70F);

    static int Main(string[] args)
    {
        // Started first so the benchmark report's elapsed time covers recognizer lookup, grammar
        // loading and recognition.
        Stopwatch startup = Stopwatch.StartNew();
        int inputIndex = Array.IndexOf(args, "--input");
        // --input counts only when a path follows it; otherwise it is treated as an unknown
        // argument.
        bool benchmark = inputIndex >= 0 && inputIndex + 1 < args.Length;
        // Probe mode needs --probe to be the only argument.
        bool probe = args.Length == 1 && args[0] == "--probe";
        bool enroll = args.Contains("--enroll");
        bool personalized = args.Contains("--personalized");
        // No arguments at all means live listening on the default device; any argument list that
        // selects no mode is rejected with 2.
        if (args.Length != 0 && !benchmark && !probe && !enroll && !personalized && !args.Contains("--segment-input"))
        {
            return 2;
        }
        try
        {
            int segmentIndex = Array.IndexOf(args, "--segment-input");
            if (segmentIndex >= 0 && segmentIndex + 1 < args.Length)
            {
                // In this mode, --enroll makes the segmenter emit only phrases closed by the long
                // silence, never the early 180 ms ones.
                WakeSegmenter replay = new WakeSegmenter(bytes =>
                    Emit("{\"type\":\"candidate\",\"rate\":16000,\"final\":true,\"pcm\":\"" + Convert.ToBase64String(bytes) + "\"}"),
                    enroll);
                using (BinaryReader reader = new BinaryReader(File.OpenRead(args[segmentIndex + 1])))
                {
                    // Checks the RIFF header, skips the 4-byte total size, then checks the WAVE
                    // form type before walking the chunks.
                    if (new string(reader.ReadChars(4)) != "RIFF")
                    {
                        return 2;
                    }
                    reader.ReadInt32();
                    if (new string(reader.ReadChars(4)) != "WAVE")
                    {
                        return 2;
                    }
                    bool pcm16Mono16kHz = false;
                    // Each chunk needs 8 header bytes, so the loop ends when fewer remain; any
                    // trailing bytes are ignored.
                    while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                    {
                        string chunkIdentifier = new string(reader.ReadChars(4));
                        int chunkBytes = reader.ReadInt32();
                        // Rejects negative sizes and chunks over 16,000,000 bytes before
                        // allocating a buffer for the whole chunk.
                        if (chunkBytes < 0 || chunkBytes > 16000000)
                        {
                            return 2;
                        }
                        byte[] chunk = reader.ReadBytes(chunkBytes);
                        if (chunk.Length != chunkBytes)
                        {
                            return 2;
                        }
                        if (chunkIdentifier == "fmt ")
                        {
                            // Using standard WAV fmt offsets, accepts only format tag 1 at offset
                            // 0, one channel at 2, 16000 Hz at 4 and 16 bits at 14. A later fmt
                            // chunk overwrites the earlier result.
                            pcm16Mono16kHz = chunkBytes >= 16 && BitConverter.ToInt16(chunk, 0) == 1 && BitConverter.ToInt16(chunk, 2) == 1 &&
                                BitConverter.ToInt32(chunk, 4) == 16000 && BitConverter.ToInt16(chunk, 14) == 16;
                        }
                        if (chunkIdentifier == "data")
                        {
                            // A data chunk is rejected unless a matching fmt chunk came before it;
                            // several data chunks are all fed in order.
                            if (!pcm16Mono16kHz)
                            {
                                return 2;
                            }
                            replay.Feed(chunk);
                        }
                        // RIFF chunks are padded to an even length, so an odd-sized chunk is
                        // followed by one pad byte.
                        if (chunkBytes % 2 != 0)
                        {
                            reader.ReadByte();
                        }
                    }
                }
                // Flushes trailing silence through the segmenter so a phrase still open at the end
                // of the file is offered.
                replay.Finish();
                return 0;
            }
            // Microphone enrollment uses WakeAudio's own segmenter rather than the recognizer.
            // Exit 0 means a candidate was emitted; exit 3 means capture ended or 15 seconds
            // passed first.
            if (enroll && !benchmark)
            {
                // Lowers the process priority so continuous capture competes less with foreground
                // work.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
                using (ManualResetEvent done = new ManualResetEvent(false))
                {
                    Action<byte[]> accept = bytes =>
                    {
                        Emit("{\"type\":\"candidate\",\"rate\":16000,\"final\":true,\"pcm\":\"" + Convert.ToBase64String(bytes) + "\"}");
                        if (enroll) done.Set();
                    };
                    // stream is false, so buffers go only to the segmenter and nothing fills the
                    // read queue.
                    using (WakeAudio capture = new WakeAudio(accept, stream: false, finalOnly: enroll))
                    {
                        capture.Start();
                        Emit("{\"type\":\"ready\"}");
                        // WaitAny returns 0 only when done was signalled; capture ending (index 1)
                        // or the timeout both count as failure.
                        if (WaitHandle.WaitAny(new WaitHandle[] { done, capture.Ended }, enroll ? 15000 : Timeout.Infinite) != 0)
                        {
                            Emit("{\"type\":\"unavailable\",\"reason\":\"microphone\"}");
                            return 3;
                        }
                    }
                }
                return 0;
            }
            ReadOnlyCollection<RecognizerInfo> recognizers = SpeechRecognitionEngine.InstalledRecognizers();
            // Prefers an English recognizer but falls back to whatever is installed first.
            RecognizerInfo info =
                recognizers.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "en") ?? recognizers.FirstOrDefault();
            if (info is null)
            {
                Emit("{\"type\":\"unavailable\",\"reason\":\"speech-pack\"}");
                return 2;
            }
            if (probe)
            {
                Emit("{\"type\":\"available\"}");
                return 0;
            }
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
            // These locals are written by engine event handlers and read after finished is set.
            string wakePhrase = "";
            long wakeAt = 0;
            bool woke = false;
            bool sampled = false;
            Exception failure = null;
            // Only personalized live listening uses WakeAudio. Its segmenter emits candidates from
            // the raw microphone stream while the engine reads the same audio through Read.
            WakeAudio audio = personalized && !benchmark
                ? new WakeAudio(bytes => Emit("{\"type\":\"candidate\",\"rate\":16000,\"final\":true,\"pcm\":\"" + Convert.ToBase64String(bytes) + "\"}"), true, false)
                : null;
            try
            {
            using (SpeechRecognitionEngine engine = new SpeechRecognitionEngine(info))
            using (ManualResetEvent finished = new ManualResetEvent(false))
            {
                // The grammar can match several other short words, but AcceptWake accepts only
                // "Hey Nova" and "Hey Noah", so any other match is recognized and then dropped.
                SrgsOneOf wakeWords = new SrgsOneOf(
                    new SrgsItem("Hey Nova"),
                    new SrgsItem("Hey Noah"),
                    new SrgsItem("Hey Atom"),
                    new SrgsItem("Hey Adam"),
                    new SrgsItem("Helios"),
                    new SrgsItem("Nova"),
                    new SrgsItem("Hello"),
                    new SrgsItem("Okay"),
                    new SrgsItem("Yeah"));
                SrgsRule wake = new SrgsRule("wake", wakeWords);
                wake.Scope = SrgsRuleScope.Public;
                SrgsDocument document = new SrgsDocument(wake);
                document.Culture = info.Culture;
                // Sets the phonetic alphabet explicitly; the items are plain words.
                document.PhoneticAlphabet = SrgsPhoneticAlphabet.Ipa;
                engine.LoadGrammar(new Grammar(document));
                // Short end-silence timeouts make the engine finish a result soon after a short
                // phrase ends.
                engine.EndSilenceTimeout = TimeSpan.FromMilliseconds(150);
                engine.EndSilenceTimeoutAmbiguous = TimeSpan.FromMilliseconds(250);
                Action<RecognitionResult> recognize = result =>
                {
                    // Handlers can still fire after RecognizeAsyncCancel, so later results are
                    // ignored once a wake or a sample is taken.
                    if (woke || sampled)
                    {
                        return;
                    }
                    if (enroll || personalized)
                    {
                        // Converts the engine's result audio to 16 kHz mono 16-bit by
                        // nearest-lower sampling of the first channel, capped at 128000 samples (8
                        // s). Example: 8 kHz mono with 16000 raw bytes has 8000 frames, giving
                        // 16000 output samples, and output sample i reads source frame i/2, so
                        // each source sample appears twice.
                        if (result.Audio is not null && result.Audio.Format.BitsPerSample == 16)
                        {
                            using MemoryStream recorded = new MemoryStream();
                            result.Audio.WriteToAudioStream(recorded);
                            byte[] raw = recorded.ToArray();
                            int frame = result.Audio.Format.ChannelCount * 2;
                            int samples = Math.Min(128000, (int)(raw.Length / frame * 16000L / result.Audio.Format.SamplesPerSecond));
                            using MemoryStream pcm = new MemoryStream();
                            using (BinaryWriter writer = new BinaryWriter(pcm))
                            {
                                for (int sample = 0; sample < samples; sample++)
                                {
                                    // The source byte offset is the frame index scaled by
                                    // rate/16000, times the frame size, so only the first
                                    // channel's sample in each frame is read.
                                    int source = (int)(sample * (long)result.Audio.Format.SamplesPerSecond / 16000L) * frame;
                                    writer.Write(BitConverter.ToInt16(raw, source));
                                }
                            }
                            // Marks whether the text matched a wake phrase. Low-confidence and
                            // rejected results are still emitted, with their confidence, for the
                            // consumer to judge.
                            bool wakeCandidate = string.Equals(result.Text, "Hey Nova", StringComparison.OrdinalIgnoreCase) || string.Equals(result.Text, "Hey Noah", StringComparison.OrdinalIgnoreCase);
                            Emit("{\"type\":\"candidate\",\"rate\":16000,\"final\":true,\"phrase\":" + (wakeCandidate ? "true" : "false") + ",\"confidence\":" + result.Confidence.ToString(CultureInfo.InvariantCulture) + ",\"pcm\":\"" + Convert.ToBase64String(pcm.ToArray()) + "\"}");
                        }
                        // Enrollment keeps only the first result, then cancels recognition, which
                        // leads to RecognizeCompleted and finished.
                        if (enroll)
                        {
                            sampled = true;
                            engine.RecognizeAsyncCancel();
                            return;
                        }
                        // In personalized mode, results are only reported as candidates and return
                        // before the wake check.
                        if (personalized) return;
                    }
                    if (AcceptWake(result.Text, result.Confidence, result.Words.Select(word => word.Confidence).ToArray()))
                    {
                        // Reports the phrase in lower case and backs the timestamp off by the
                        // result's audio duration, so "at" is roughly when the phrase began, in
                        // Unix milliseconds.
                        wakePhrase = string.Equals(result.Text, "Hey Noah", StringComparison.OrdinalIgnoreCase) ? "hey noah" : "hey nova";
                        wakeAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                            - (long)(result.Audio is null ? 0.0 : result.Audio.Duration.TotalMilliseconds);
                        woke = true;
                        // Stops microphone capture first so the engine's blocking Read ends, then
                        // cancels recognition.
                        if (audio is not null) audio.StopCapture();
                        engine.RecognizeAsyncCancel();
                    }
                };
                engine.SpeechRecognized += (sender, eventArgs) => recognize(eventArgs.Result);
                engine.SpeechRecognitionRejected += (sender, eventArgs) =>
                {
                    // Rejected results carry audio too, so enrollment and personalized modes still
                    // capture attempts the engine scored too low.
                    if ((enroll || personalized) && eventArgs.Result is not null) recognize(eventArgs.Result);
                };
                engine.RecognizeCompleted += (sender, eventArgs) =>
                {
                    if (args.Contains("--diagnostic"))
                    {
                        Console.Error.WriteLine("Completed: " + eventArgs.Error + " cancelled=" + eventArgs.Cancelled + " inputEnded=" + eventArgs.InputStreamEnded);
                    }
                    // Recorded before the event is set so Main sees any engine error once its wait
                    // returns.
                    failure = eventArgs.Error;
                    finished.Set();
                };
                if (benchmark)
                {
                    engine.SetInputToWaveFile(args[inputIndex + 1]);
                }
                else if (audio is not null)
                {
                    audio.Start();
                    // The stream format given here must match the 16 kHz mono 16-bit capture set
                    // up in WakeAudio.Start.
                    engine.SetInputToAudioStream(
                        audio,
                        new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                }
                else
                {
                    engine.SetInputToDefaultAudioDevice();
                }
                // Multiple mode keeps recognizing until the input ends or the work is cancelled.
                engine.RecognizeAsync(RecognizeMode.Multiple);
                Emit("{\"type\":\"ready\"}");
                if (benchmark)
                {
                    // A benchmark that is not finished in 30 seconds returns 3 with no benchmark
                    // line.
                    if (!finished.WaitOne(TimeSpan.FromSeconds(30))) return 3;
                }
                else
                {
                    // Live listening waits with no limit; it ends only on a wake, an enrollment
                    // sample, or the input stream ending or failing.
                    finished.WaitOne();
                }
                // Detaches the input before the engine is disposed; the capture stream itself is
                // disposed in the finally block.
                engine.SetInputToNull();
            }
            }
            finally
            {
                // Disposing stops the device, joins the pump thread and frees the unmanaged
                // buffers, even when recognition threw.
                if (audio is not null) audio.Dispose();
            }
            if (benchmark)
            {
                // Reports whether a wake occurred, wall time since startup, and total process CPU
                // time, both with three decimals in invariant culture.
                Emit("{\"type\":\"benchmark\",\"woke\":" + (woke ? "true" : "false") + ",\"elapsedMs\":" + startup.Elapsed.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture) +
                    ",\"cpuMs\":" + Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture) + "}");
            }
            if (woke)
            {
                Emit("{\"type\":\"wake\",\"phrase\":\"" + wakePhrase + "\",\"at\":" + wakeAt + "}");
                return 0;
            }
            // A benchmark with no wake, or a taken enrollment sample, still succeeds when the
            // engine reported no error.
            if ((benchmark || sampled) && failure is null) return 0;
            if (args.Contains("--diagnostic") && failure is not null) Console.Error.WriteLine(failure.ToString());
            Emit("{\"type\":\"unavailable\",\"reason\":\"speech-engine\"}");
            return 3;
        }
        catch (Exception failure)
        {
            // Stack traces go to standard error only for benchmark or diagnostic runs; standard
            // output gets only the JSON status line.
            if (benchmark || args.Contains("--diagnostic")) Console.Error.WriteLine(failure.ToString());
            Emit("{\"type\":\"unavailable\",\"reason\":\"microphone-or-speech-engine\"}");
            return 3;
        }
    }
}

/// <summary>Captures 16 kHz mono PCM from the default microphone in 20 ms buffers.</summary>
internal sealed class WakeAudio : Stream
{
    /// <summary>
    /// Cuts the captured audio into candidate phrases alongside, or instead of, the engine stream.
    /// </summary>
    private readonly WakeSegmenter segmenter;
    /// <summary>
    /// When true, every captured buffer is also queued for Read.
    /// </summary>
    private readonly bool stream;
    /// <summary>
    /// Device handle from waveInOpen; IntPtr.Zero means none is open, and Dispose resets it to that
    /// after closing.
    /// </summary>
    private IntPtr handle;
    private Thread worker;
    /// <summary>
    /// Volatile because StopCapture can run on the engine or main thread while Pump polls it.
    /// </summary>
    private volatile bool stopped;
    /// <summary>
    /// Buffer currently being drained by Read, and offset is the next unread byte in it.
    /// </summary>
    private byte[] current;
    private int offset;
    /// <summary>
    /// Index of the header expected to finish next; buffers are handed back to the device in order,
    /// so Pump visits them as a ring.
    /// </summary>
    private int nextHeader;
    private long readPosition;
    private bool disposed;
    /// <summary>
    /// Its handle is passed to waveInOpen as the callback argument, and StopCapture also sets it to
    /// wake Pump.
    /// </summary>
    private readonly AutoResetEvent available = new AutoResetEvent(false);
    /// <summary>
    /// Set once Pump exits, for whatever reason; enrollment waits on it to detect that capture
    /// stopped.
    /// </summary>
    public readonly ManualResetEvent Ended = new ManualResetEvent(false);
    /// <summary>
    /// Holds at most 150 buffers of 640 bytes, about 3 seconds of audio; if the reader falls that
    /// far behind, capture stops.
    /// </summary>
    private readonly BlockingCollection<byte[]> queue = new BlockingCollection<byte[]>(150);
    /// <summary>
    /// Unmanaged header blocks; each one owns a separately allocated 640-byte data buffer that
    /// Dispose frees.
    /// </summary>
    private readonly List<IntPtr> headers = new List<IntPtr>();

    public WakeAudio(Action<byte[]> candidate, bool stream = true, bool finalOnly = false)
    {
        this.stream = stream;
        this.segmenter = new WakeSegmenter(candidate, finalOnly);
    }

    /// <summary>
    /// Any non-zero result from a waveIn call becomes an IOException that carries the code.
    /// </summary>
    private static void Check(uint code)
    {
        if (code != 0)
            throw new IOException("Local microphone capture failed (" + code + ").");
    }

    public void Start()
    {
        // 16000 samples per second at 2 bytes each gives 32000 bytes per second, with 2-byte
        // blocks for mono 16-bit.
        Format format = new Format { tag = 1, channels = 1, rate = 16000, bytes = 32000, align = 2, bits = 16 };
        try
        {
            Check(waveInOpen(out handle, uint.MaxValue, ref format, available.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, 0x00050000U));
            // Eight 640-byte buffers, 20 ms each, give the device 160 ms of queued space before
            // Pump must hand buffers back.
            for (int index = 0; index < 8; index++)
            {
                // The data block and the header block are allocated separately; the header is
                // marshalled into unmanaged memory so the device can update it in place.
                Header header = new Header { data = Marshal.AllocHGlobal(640), length = 640 };
                IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf<Header>());
                Marshal.StructureToPtr(header, pointer, false);
                headers.Add(pointer);
                Check(waveInPrepareHeader(handle, pointer, (uint)Marshal.SizeOf<Header>()));
                Check(waveInAddBuffer(handle, pointer, (uint)Marshal.SizeOf<Header>()));
            }
            // The pump starts before waveInStart so no finished buffer can wait without a reader.
            worker = new Thread(Pump) { IsBackground = true, Name = "Helios local wake audio" };
            worker.Start();
            Check(waveInStart(handle));
        }
        catch
        {
            // Releases whatever was opened or allocated before the failure, then rethrows to the
            // caller.
            Dispose();
            throw;
        }
    }

    private void Pump()
    {
        try
        {
            while (!stopped)
            {
                // The 100 ms timeout means stopped is rechecked even when no signal arrives.
                available.WaitOne(100);
                // Visits at most one full lap of the ring, stopping at the first header whose
                // lowest flag bit is clear so that order is kept.
                for (int count = 0; count < headers.Count; count++)
                {
                    if (stopped) break;
                    IntPtr pointer = headers[nextHeader];
                    Header header = Marshal.PtrToStructure<Header>(pointer);
                    if ((header.flags & 1U) == 0) break;
                    nextHeader = (nextHeader + 1) % headers.Count;
                    if (header.recorded > 0)
                    {
                        byte[] bytes = new byte[header.recorded];
                        Marshal.Copy(header.data, bytes, 0, bytes.Length);
                        // A full queue stops capture rather than dropping audio from the middle of
                        // the stream.
                        if (stream && !queue.TryAdd(bytes)) { StopCapture(); break; }
                        segmenter.Feed(bytes);
                    }
                    // The buffer goes back to the device only while capture is running; after a
                    // stop it stays with Pump until Dispose.
                    if (!stopped) Check(waveInAddBuffer(handle, pointer, (uint)Marshal.SizeOf<Header>()));
                }
            }
        }
        catch (Exception failure)
        {
            if (Environment.GetCommandLineArgs().Contains("--diagnostic")) Console.Error.WriteLine(failure);
            StopCapture();
        }
        finally
        {
            // Completing the queue ends a blocked Read, which the engine sees as the end of its
            // input.
            queue.CompleteAdding();
            Ended.Set();
        }
    }

    /// <summary>Stops capture without closing the stream consumed by the speech engine.</summary>
    public void StopCapture()
    {
        // Order matters: the flag and the event stop Pump's loop, stop and reset halt the device,
        // and completing the queue releases a waiting reader.
        stopped = true;
        available.Set();
        if (handle != IntPtr.Zero)
        {
            waveInStop(handle);
            waveInReset(handle);
        }
        queue.CompleteAdding();
    }

    /// <summary>
    /// Blocks until count bytes are copied or the queue is completed and empty; a short count,
    /// including 0, signals the end of the stream to the engine.
    /// </summary>
    public override int Read(byte[] buffer, int at, int count)
    {
        int copied = 0;
        while (copied < count)
        {
            if (current is null || offset >= current.Length)
            {
                // TryTake with an infinite timeout returns false only after CompleteAdding, once
                // the queue is drained.
                if (!queue.TryTake(out current, Timeout.Infinite)) return copied;
                offset = 0;
            }
            int chunk = Math.Min(count - copied, current.Length - offset);
            Buffer.BlockCopy(current, offset, buffer, at + copied, chunk);
            offset += chunk; copied += chunk; readPosition += chunk;
        }
        return copied;
    }

    /// <summary>
    /// Pump must have exited before the headers are freed; the join is skipped when Pump itself
    /// triggered disposal, since a thread cannot join itself.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposed) return;
        disposed = true;
        StopCapture();
        if (worker is not null && Thread.CurrentThread != worker) worker.Join();
        foreach (IntPtr pointer in headers)
        {
            // Headers are unprepared only while a device handle is open; their memory is freed
            // either way.
            if (handle != IntPtr.Zero) waveInUnprepareHeader(handle, pointer, (uint)Marshal.SizeOf<Header>());
            Header header = Marshal.PtrToStructure<Header>(pointer);
            Marshal.FreeHGlobal(header.data);
            Marshal.FreeHGlobal(pointer);
        }
        headers.Clear();
        if (handle != IntPtr.Zero) { waveInClose(handle); handle = IntPtr.Zero; }
        base.Dispose(disposing);
    }

    [DllImport("winmm.dll")] private static extern uint waveInOpen(out IntPtr h, uint device, ref Format format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(IntPtr h, IntPtr header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(IntPtr h, IntPtr header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInAddBuffer(IntPtr h, IntPtr header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInStart(IntPtr h);
    [DllImport("winmm.dll")] private static extern uint waveInStop(IntPtr h);
    [DllImport("winmm.dll")] private static extern uint waveInReset(IntPtr h);
    [DllImport("winmm.dll")] private static extern uint waveInClose(IntPtr h);
    /// <summary>
    /// Field order and sizes follow the WAVEFORMATEX and WAVEHDR layouts that the native waveIn
    /// functions read and write.
    /// </summary>
    private struct Format { public ushort tag, channels; public uint rate, bytes; public ushort align, bits, extra; }
    private struct Header { public IntPtr data; public uint length, recorded; public nuint user; public uint flags, loops; public IntPtr next; public nuint reserved; }
    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    /// <summary>
    /// The live stream has no known end, so its length is reported as the largest possible value.
    /// </summary>
    public override long Length { get { return long.MaxValue; } }
    public override long Position { get { return readPosition; } set { throw new NotSupportedException(); } }
    public override void Flush() { }
    /// <summary>
    /// Only a seek that lands on the current position is allowed, as a no-op; any real move throws,
    /// and SeekOrigin.End always maps to -1.
    /// </summary>
    public override long Seek(long distance, SeekOrigin origin)
    {
        long target = origin == SeekOrigin.Current ? readPosition + distance : origin == SeekOrigin.Begin ? distance : -1;
        if (target == readPosition) return readPosition;
        throw new NotSupportedException("Live audio cannot be rewound.");
    }
    public override void SetLength(long value) { throw new NotSupportedException(); }
    public override void Write(byte[] buffer, int at, int count) { throw new NotSupportedException(); }
}

/// <summary>
/// Energy-based voice activity front end. It collects 20 ms frames into
/// phrases, offers each phrase as a candidate, and clears it after a long
/// silence or 4.5 seconds of audio.
/// </summary>
internal sealed class WakeSegmenter
{
    /// <summary>
    /// Called with raw 16 kHz 16-bit PCM made of whole 640-byte frames for each offered phrase.
    /// </summary>
    private readonly Action<byte[]> candidate;
    /// <summary>
    /// When true, the early offer after 9 silent frames is skipped, so phrases are offered only at
    /// 33 silent frames.
    /// </summary>
    private readonly bool finalOnly;
    /// <summary>
    /// filled counts bytes waiting in frame, voiced counts speech frames in the phrase, silent
    /// counts consecutive quiet frames, and hot counts consecutive speech frames before a phrase
    /// starts.
    /// </summary>
    private int filled, voiced, silent, hot;
    /// <summary>
    /// offered blocks a second offer of the same phrase until new speech extends it.
    /// </summary>
    private bool active, offered;
    /// <summary>
    /// Pre-roll of up to 5 frames (100 ms) kept while idle, so the phrase includes its quiet onset.
    /// </summary>
    private readonly Queue<byte[]> pre = new Queue<byte[]>();
    private readonly List<byte[]> phrase = new List<byte[]>();
    private readonly byte[] frame = new byte[640];
    /// <summary>
    /// Running noise-floor estimate in normalised RMS units; the speech threshold is three times
    /// this value, but never below 0.006.
    /// </summary>
    private double noise = 0.001;
    public WakeSegmenter(Action<byte[]> candidate, bool finalOnly = false) { this.candidate = candidate; this.finalOnly = finalOnly; }
    public void Feed(byte[] bytes)
    {
        // Packs input of any size into 640-byte frames; a partial frame stays in frame for the
        // next call.
        for (int at = 0; at < bytes.Length; )
        {
            int count = Math.Min(frame.Length - filled, bytes.Length - at);
            Buffer.BlockCopy(bytes, at, frame, filled, count);
            filled += count; at += count;
            // Cloned because frame is reused, while Process may keep the bytes in pre or phrase.
            if (filled == frame.Length) { Process((byte[])frame.Clone()); filled = 0; }
        }
    }
    private void Process(byte[] bytes)
    {
        double sum = 0;
        for (int i = 0; i < bytes.Length; i += 2)
        {
            double v = BitConverter.ToInt16(bytes, i) / 32768.0;
            sum += v * v;
        }
        // 640 bytes hold 320 samples, so this is the frame's RMS on a scale of 0 to 1. Example:
        // with noise 0.003 the threshold is 0.009, and with noise 0.001 it is 0.006.
        double rms = Math.Sqrt(sum / 320), threshold = Math.Max(0.006, noise * 3);
        bool speech = rms >= threshold;
        if (!active)
        {
            pre.Enqueue(bytes);
            while (pre.Count > 5) pre.Dequeue();
            // Two consecutive speech frames are needed to start a phrase; a single loud frame
            // resets to zero at the next quiet one.
            hot = speech ? hot + 1 : 0;
            // Only quiet frames update the noise floor, by 2% per frame, with each frame's RMS
            // capped at 0.010 so it cannot climb quickly.
            if (!speech) noise = noise * .98 + Math.Min(rms, .010) * .02;
            if (hot < 2) return;
            // Starts the phrase from the pre-roll, which already holds the two speech frames that
            // triggered it.
            active = true; phrase.AddRange(pre); pre.Clear(); voiced = hot; silent = 0; offered = false;
            return;
        }
        if (active)
        {
            phrase.Add(bytes);
            if (speech) { voiced++; silent = 0; offered = false; }
            else silent++;
            // Checks at 9 silent frames (180 ms), at 33 (660 ms), or at 225 frames (4.5 s) of
            // phrase.
            if ((silent == 9 && !finalOnly) || silent >= 33 || phrase.Count >= 225)
            {
                // Needs at least 5 speech frames, and a phrase that reached 225 frames is dropped
                // without an offer.
                if (!offered && voiced >= 5 && phrase.Count < 225)
                {
                    // Keeps at most 9 trailing silent frames. Example: 50 frames with silent at 33
                    // gives 50 - 24 = 26 frames.
                    int total = phrase.Count - Math.Max(0, silent - 9);
                    byte[] pcm = new byte[total * 640];
                    for (int index = 0; index < total; index++) Buffer.BlockCopy(phrase[index], 0, pcm, index * 640, 640);
                    candidate(pcm); offered = true;
                }
                // Only the long silence or the length cap resets the segmenter; after the 9-frame
                // offer the phrase stays open and can grow if speech resumes.
                if (silent >= 33 || phrase.Count >= 225) { phrase.Clear(); pre.Clear(); active = false; voiced = silent = hot = 0; }
            }
        }
    }
    public void Finish()
    {
        // 21760 bytes are 34 zero frames, so at least 33 silent frames follow any pending data,
        // which closes and offers an open phrase.
        Feed(new byte[21760]);
    }
}
