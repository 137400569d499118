using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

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

    public static string TempFile(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), "helper-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
}
