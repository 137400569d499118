/*
 * Runs the HeliosWakeWord program with command-line flags and, when given, a WAV named by
 * STUB_MICROPHONE as its live microphone, then checks the exit code and the JSON lines, each
 * tagged by "type". Besides probing, benchmarks, waking, enrollment, personalized capture and exit
 * codes, it feeds the segmenter synthetic WAVs of tone and zeros through --segment-input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;

public class HeliosWakeWordTests
{
    /// <summary>
    /// A null microphone leaves STUB_MICROPHONE unset, so the program has no microphone, and each
    /// run is allowed 30 seconds.
    /// </summary>
    static Programs.Result Run(string microphone, params string[] args) =>
        Programs.Run("003_part", "HeliosWakeWord", args, env: microphone == null ? null : new Dictionary<string, string> { ["STUB_MICROPHONE"] = microphone }, timeoutMs: 30000);

    static List<JsonElement> Lines(Programs.Result result) =>
        result.Lines.Select(line => JsonDocument.Parse(line).RootElement).ToList();

    static string Type(JsonElement line) => line.GetProperty("type").GetString();

    static List<JsonElement> Candidates(Programs.Result result) => Lines(result).Where(line => Type(line) == "candidate").ToList();

    static void AssertWake(JsonElement line)
    {
        Assert.Equal("wake", Type(line));
        Assert.Contains(line.GetProperty("phrase").GetString(), new[] { "hey nova", "hey noah" });
        Assert.True(line.GetProperty("at").GetInt64() > 1700000000000);
    }

    [Fact]
    public void ProbeFindsTheEnglishRecognizer()
    {
        var result = Run(null, "--probe");
        Assert.Equal(0, result.Code);
        Assert.Equal("{\"type\":\"available\"}\n", result.Out);
    }

    [Fact]
    public void BenchmarkWakesOnlyOnTheWakePhrase()
    {
        var woke = Run(null, "--input", Programs.Say("Hey Nova"));
        Assert.Equal(0, woke.Code);
        var lines = Lines(woke);
        // The benchmark line comes before the wake line and reports woke and a positive elapsedMs.
        Assert.Equal(new[] { "ready", "benchmark", "wake" }, lines.Select(Type));
        Assert.True(lines[1].GetProperty("woke").GetBoolean());
        Assert.True(lines[1].GetProperty("elapsedMs").GetDouble() > 0);
        AssertWake(lines[2]);
        var other = Run(null, "--input", Programs.Say("What time is it in London"));
        Assert.Equal(0, other.Code);
        // Other speech gives no wake line and woke false, so only the wake phrase wakes.
        Assert.Equal(new[] { "ready", "benchmark" }, Lines(other).Select(Type));
        Assert.False(Lines(other)[1].GetProperty("woke").GetBoolean());
    }

    [Fact]
    public void ListensLiveOnTheMicrophone()
    {
        var result = Run(Programs.Say("Hey Nova"));
        Assert.Equal(0, result.Code);
        Assert.Equal("ready", Type(Lines(result)[0]));
        AssertWake(Lines(result)[1]);
    }

    [Fact]
    public void EnrollsOneSampleFromTheMicrophone()
    {
        var result = Run(Programs.Say("Hey Nova"), "--enroll");
        Assert.Equal(0, result.Code);
        Assert.Equal(new[] { "ready", "candidate" }, Lines(result).Select(Type));
        Assert.True(Candidates(result)[0].GetProperty("pcm").GetBytesFromBase64().Length > 16000);
    }

    [Fact]
    public void EnrollmentWithoutSpeechFailsAfterFifteenSeconds()
    {
        // After 32000 zero bytes the live microphone goes on in silence, so no speech ever begins,
        // and enrollment ends with exit 3 and reason microphone.
        string silence = Programs.Wave("silence.wav", ("fmt ", Programs.Format()), ("data", new byte[32000]));
        var result = Run(silence, "--enroll");
        Assert.Equal(3, result.Code);
        Assert.Equal("{\"type\":\"ready\"}\n{\"type\":\"unavailable\",\"reason\":\"microphone\"}\n", result.Out);
    }

    [Fact]
    public void PersonalizedCaptureOffersSegmentsAndEngineResultsUntilStopped()
    {
        var result = Programs.Run("003_part", "HeliosWakeWord", new[] { "--personalized" },
            env: new Dictionary<string, string> { ["STUB_MICROPHONE"] = Programs.Say("Hey Nova") }, timeoutMs: 6000);
        // Capture does not end on its own, so the run is cut at 6000 ms and the test expects code
        // -1.
        Assert.Equal(-1, result.Code);
        var candidates = Candidates(result);
        // A candidate without a phrase is a segment, and one with phrase true and a positive
        // confidence is an engine result.
        Assert.Contains(candidates, line => !line.TryGetProperty("phrase", out _));
        Assert.Contains(candidates, line => line.TryGetProperty("phrase", out var phrase) && phrase.GetBoolean() && line.GetProperty("confidence").GetDouble() > 0);
    }

    [Theory]
    [InlineData("--enroll")]
    [InlineData("--personalized")]
    public void SamplesTheEngineResultsOfAFile(string mode)
    {
        var result = Run(null, mode, "--input", Programs.Say("Hey Nova"));
        Assert.Equal(0, result.Code);
        // From a file, both modes give exactly one candidate, flagged as the wake phrase.
        var candidate = Assert.Single(Candidates(result));
        Assert.True(candidate.GetProperty("phrase").GetBoolean());
        Assert.True(candidate.GetProperty("pcm").GetBytesFromBase64().Length > 16000);
    }

    [Fact]
    public void FailuresGiveTheirExitCodes()
    {
        // --listen with no input exits 2; with no microphone, enrolling or a plain run exits 3,
        // and --diagnostic adds the capture failure on standard error.
        Assert.Equal(2, Run(null, "--listen").Code);
        var noMicrophone = Run(null, "--diagnostic", "--enroll");
        Assert.Equal(3, noMicrophone.Code);
        Assert.Equal("{\"type\":\"unavailable\",\"reason\":\"microphone-or-speech-engine\"}\n", noMicrophone.Out);
        Assert.Contains("microphone capture failed", noMicrophone.Err);
        Assert.Equal(3, Run(null).Code);
    }

    // The segmenter, through --segment-input: a tone is speech, zeros are silence.
    static byte[] Audio(params (double Seconds, bool Speech)[] parts)
    {
        // Gives 16000 samples a second: speech parts are a sine of amplitude 8000 stepping 0.17
        // radians per sample, and silence is zeros; (0.5, true) gives 8000 samples, or 16000
        // bytes.
        var samples = new List<short>();
        foreach (var (seconds, speech) in parts)
            for (int index = 0; index < seconds * 16000; index++)
                samples.Add(speech ? (short)(8000 * System.Math.Sin(index * 0.17)) : (short)0);
        return samples.SelectMany(System.BitConverter.GetBytes).ToArray();
    }

    static List<JsonElement> Segment(byte[] audio, params string[] args)
    {
        var result = Run(null, new[] { "--segment-input", Programs.Wave("segment.wav", ("fmt ", Programs.Format()), ("data", audio)) }.Concat(args).ToArray());
        Assert.Equal(0, result.Code);
        return Candidates(result);
    }

    [Fact]
    public void SegmenterOffersEarlyUnlessEnrolling()
    {
        // Two 0.5 s tones split by a 0.3 s pause give two early candidates without --enroll; with
        // --enroll one candidate spans both, over 16000 bytes longer than the first early one.
        byte[] pausing = Audio((0.2, false), (0.5, true), (0.3, false), (0.5, true), (0.2, false));
        var early = Segment(pausing);
        Assert.Equal(2, early.Count);
        var final = Assert.Single(Segment(pausing, "--enroll"));
        Assert.True(final.GetProperty("pcm").GetBytesFromBase64().Length > early[0].GetProperty("pcm").GetBytesFromBase64().Length + 16000);
    }

    [Fact]
    public void SegmenterDropsSpeechTooShortOrTooLong()
    {
        // A 0.08 s tone is too short and a 4.5 s one too long to be offered, while 0.1 s is enough
        // for one candidate.
        Assert.Empty(Segment(Audio((0.2, false), (0.08, true), (1, false))));
        Assert.Single(Segment(Audio((0.2, false), (0.1, true), (1, false))));
        Assert.Empty(Segment(Audio((0.2, false), (4.5, true), (1, false))));
    }

    [Fact]
    public void SegmentInputRejectsOtherFiles()
    {
        byte[] audio = Audio((0.5, true));
        // Each of these exits 2: the -22k variant of a spoken file, data before fmt, a two-channel
        // format, and a file that is not RIFF.
        Assert.Equal(2, Run(null, "--segment-input", Programs.Say("Hey").Replace(".wav", "-22k.wav")).Code);
        Assert.Equal(2, Run(null, "--segment-input", Programs.Wave("data-first.wav", ("data", audio), ("fmt ", Programs.Format()))).Code);
        Assert.Equal(2, Run(null, "--segment-input", Programs.Wave("stereo.wav", ("fmt ", Programs.Format(channels: 2)), ("data", audio))).Code);
        var notRiff = Programs.TempFile("not-riff.wav");
        System.IO.File.WriteAllText(notRiff, "just some text, no audio");
        Assert.Equal(2, Run(null, "--segment-input", notRiff).Code);
    }
}
