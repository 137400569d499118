using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>Runs a built program under mono, as its users run it.</summary>
static class Programs
{
    public static readonly string Root = FindRoot();
#if DEBUG
    const string Configuration = "Debug";
#else
    const string Configuration = "Release";
#endif

    static string FindRoot()
    {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "Directory.Build.props"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }

    public record Result(int Code, string Out, string Err)
    {
        public string[] Lines => Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Runs part/name.exe; a run still going after timeoutMs is stopped and gets code -1.</summary>
    public static Result Run(string part, string name, IEnumerable<string> args, string input = null,
        IDictionary<string, string> env = null, int timeoutMs = 60000)
    {
        var start = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add(Path.Combine(Root, part, "bin", Configuration, "net48", name + ".exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment.Remove("STUB_MICROPHONE");
        start.Environment.Remove("STUB_SPEAKER");
        foreach (var pair in env ?? new Dictionary<string, string>()) start.Environment[pair.Key] = pair.Value;
        using var process = Process.Start(start);
        var output = new StringBuilder();
        var error = new StringBuilder();
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (error) error.Append(e.Data).Append('\n'); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (input != null) process.StandardInput.Write(input);
        process.StandardInput.Close();
        bool exited = process.WaitForExit(timeoutMs);
        if (!exited) process.Kill(true);
        process.WaitForExit();
        lock (output) lock (error) return new Result(exited ? process.ExitCode : -1, output.ToString(), error.ToString());
    }

    /// <summary>A 16 kHz 16-bit mono WAV of the text spoken by espeak-ng, with a little silence around it.</summary>
    public static string Say(string text)
    {
        string spoken = TempFile(text.GetHashCode().ToString("x") + "-22k.wav"), path = spoken.Replace("-22k", "");
        Tool("espeak-ng", "-w", spoken, text);
        Tool("sox", spoken, "-r", "16000", "-b", "16", "-c", "1", path, "pad", "0.3", "0.5");
        return path;
    }

    static void Tool(string name, params string[] args)
    {
        using var process = Process.Start(name, args);
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(name + " failed");
    }

    /// <summary>Writes a WAV file: a RIFF header and the given chunks.</summary>
    public static string Wave(string name, params (string Id, byte[] Data)[] chunks)
    {
        var body = new MemoryStream();
        var writer = new BinaryWriter(body);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        foreach (var (id, data) in chunks)
        {
            writer.Write(Encoding.ASCII.GetBytes(id));
            writer.Write(data.Length);
            writer.Write(data);
        }
        string path = TempFile(name);
        using var file = new BinaryWriter(File.Create(path));
        file.Write(Encoding.ASCII.GetBytes("RIFF"));
        file.Write((int)body.Length);
        file.Write(body.ToArray());
        return path;
    }

    /// <summary>A fmt chunk's data: PCM with the given rate, channels and bits.</summary>
    public static byte[] Format(int rate = 16000, short channels = 1, short bits = 16)
    {
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        writer.Write((short)1); writer.Write(channels); writer.Write(rate);
        writer.Write(rate * channels * bits / 8); writer.Write((short)(channels * bits / 8)); writer.Write(bits);
        return data.ToArray();
    }

    public static string TempFile(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), "helper-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
}
