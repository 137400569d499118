/*
 * Drives the BuiltinSpeechHost program with newline-separated JSON requests and parses every
 * output line as JSON. The host writes a ready line first, then answers each request by its id,
 * after event lines such as synthesis-started. STUB_MICROPHONE and STUB_SPEAKER name the WAV files
 * used as microphone and speaker, and speech written by one request is recognized by the next.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class BuiltinSpeechHostTests
{
    const string Error = "Built-in speech unavailable. Check your speech language and microphone in Voice settings.";

    /// <summary>
    /// Every run must exit 0, and an output line that is not JSON makes JsonDocument.Parse throw
    /// and fails the test.
    /// </summary>
    static List<JsonElement> Serve(string requests, Dictionary<string, string> env = null)
    {
        var result = Programs.Run("002_part", "BuiltinSpeechHost", new string[0], requests, env);
        Assert.Equal(0, result.Code);
        return result.Lines.Select(line => JsonDocument.Parse(line).RootElement).ToList();
    }

    static string Request(object request) => JsonSerializer.Serialize(request) + "\n";

    static string Get(JsonElement line, string name) =>
        line.TryGetProperty(name, out var value) ? value.ToString() : null;

    [Fact]
    public void StartsReadyAndAnswersWarm()
    {
        var lines = Serve(Request(new { id = "w", mode = "warm" }));
        Assert.Equal("{\"ready\":true}", lines[0].GetRawText());
        Assert.Equal("{\"id\":\"w\",\"ready\":true}", lines[1].GetRawText());
    }

    [Fact]
    public void FileWritesSpeechThatListenRecognizes()
    {
        string path = Programs.TempFile("spoken.wav");
        File.Delete(path);
        var lines = Serve(Request(new { id = "f", mode = "file", text = "Turn on the kitchen lights", path, voice = "female", speed = 1 })
            + Request(new { id = "l", mode = "listen", inputPath = path }));
        // lines[0] is the startup line, so the file request's event and answer are lines[1] and
        // lines[2], and the rest belong to the listen request.
        Assert.Equal("synthesis-started", Get(lines[1], "type"));
        Assert.Equal("{\"id\":\"f\",\"ready\":true}", lines[2].GetRawText());
        Assert.True(Loudness(path) > 0.01);
        var listen = lines.Skip(3).ToList();
        Assert.Equal("True", Get(listen[0], "listening"));
        Assert.Contains(listen, line => Get(line, "type") == "speech-detected");
        Assert.NotEqual("", Get(listen.Last(), "text"));
    }

    [Fact]
    public void ListensOnTheMicrophone()
    {
        var lines = Serve(Request(new { id = "m", mode = "listen" }),
            new Dictionary<string, string> { ["STUB_MICROPHONE"] = Programs.Say("What time is it in London") });
        Assert.Contains(lines, line => Get(line, "type") == "speech-detected");
        Assert.Equal("m", Get(lines.Last(), "id"));
        Assert.NotEqual("", Get(lines.Last(), "text"));
    }

    [Fact]
    public void SpeaksOnTheSpeaker()
    {
        string speaker = Programs.TempFile("speaker.wav");
        File.Delete(speaker);
        var lines = Serve(Request(new { id = "s", mode = "speak", text = "Good morning", voice = "male", speed = 0.8 }),
            new Dictionary<string, string> { ["STUB_SPEAKER"] = speaker });
        Assert.Equal("synthesis-started", Get(lines[1], "type"));
        Assert.Equal("{\"id\":\"s\",\"ready\":true}", lines[2].GetRawText());
        Assert.True(Loudness(speaker) > 0.01);
    }

    [Fact]
    public void BadRequestsGetTheErrorAndTheServiceGoesOn()
    {
        // Expected to fail, in order: text that is not JSON, an unknown mode, an empty path,
        // listening or speaking with no device variable set, 12001 characters of text and a line
        // of 32769 spaces; the warm request must still succeed after them.
        var lines = Serve("not json\n" + Request(new { id = "u", mode = "sing" })
            + Request(new { id = "p", mode = "file", text = "Hello", path = "" })
            + Request(new { id = "n", mode = "listen" }) + Request(new { id = "d", mode = "speak", text = "Hello" })
            + Request(new { id = "t", mode = "speak", text = new string('a', 12001) })
            + new string(' ', 32769) + "\n" + Request(new { id = "w", mode = "warm" }));
        // Lines with no readable id get an empty id, and index + 1 skips the startup line.
        string[] ids = { "", "u", "p", "n", "d", "t", "" };
        for (int index = 0; index < ids.Length; index++)
            Assert.Equal(JsonSerializer.Serialize(new { id = ids[index], error = Error }), lines[index + 1].GetRawText());
        Assert.Equal("{\"id\":\"w\",\"ready\":true}", lines.Last().GetRawText());
    }

    /// <summary>The root mean square of a 16-bit WAV's samples, 0 to 1.</summary>
    static double Loudness(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        double sum = 0;
        // Skips a 44-byte header and reads little-endian 16-bit samples, dropping a trailing odd
        // byte; a constant sample of 16384 gives 0.5.
        for (int at = 44; at + 1 < bytes.Length; at += 2) sum += System.Math.Pow(System.BitConverter.ToInt16(bytes, at) / 32768.0, 2);
        // With no samples this is 0 / 0, which is NaN and fails every > 0.01 check.
        return System.Math.Sqrt(sum / ((bytes.Length - 44) / 2));
    }
}
