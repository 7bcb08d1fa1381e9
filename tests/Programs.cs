using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The built programs in out/, run under Mono from the repository's root as the README starts them.
/// </summary>
static class Programs
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "Program.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));

    public static ProcessStartInfo Mono(string arguments)
    {
        var start = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, WorkingDirectory = Root };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.EnvironmentVariables["MONO_PATH"] = "out/FileOrchestratorNet5";
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Root, "stubs", "appdata");
        return start;
    }

    /// <summary>
    /// Runs the launcher with one action and waits for it to end.
    /// </summary>
    public static void Launch(string action)
    {
        using (var launcher = Process.Start(Mono(@"'out\LauncherNet5\LauncherNet5.exe' app service " + action)))
        {
            Assert.True(launcher.WaitForExit(20000));
            Assert.Equal(0, launcher.ExitCode);
        }
    }

    public static bool Eventually(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        return condition();
    }
}

/// <summary>
/// The orchestrator under Mono, with its own XDG_DATA_HOME, driven through the app-service stand-in:
/// requests go in as JSON lines, and the lines it writes are kept until a test takes them.
/// </summary>
sealed class Orchestrator : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new List<string>();

    public Orchestrator(bool throughLauncher = false)
    {
        DataHome = Path.Combine(Path.GetTempPath(), "orchestrator-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Outside);
        Directory.CreateDirectory(Appointment);
        var start = Programs.Mono(throughLauncher
            ? @"'out\LauncherNet5\LauncherNet5.exe' app service /background"
            : "out/FileOrchestratorNet5/FileOrchestratorNet5.exe");
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) =>
        {
            lock (lines)
            {
                lines.Add(e.Data ?? "");
                Monitor.PulseAll(lines);
            }
        };
        process.BeginOutputReadLine();
    }

    public string DataHome { get; }

    public string LocalFolder => Path.Combine(DataHome, "Packages", "FileOrchestratorNet5", "LocalState");

    public string Appointment => Path.Combine(LocalFolder, "appointment");

    /// <summary>
    /// A folder outside the app's local folder, as an instrument's is.
    /// </summary>
    public string Outside => Path.Combine(DataHome, "outside");

    public void Send(object request) => process.StandardInput.WriteLine(JsonConvert.SerializeObject(request));

    /// <summary>
    /// Takes the first line not yet taken that matches, waiting for it.
    /// </summary>
    public string Expect(Func<string, bool> match, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (lines)
        {
            while (true)
            {
                var found = lines.FirstOrDefault(match);
                if (found != null)
                {
                    lines.Remove(found);
                    return found;
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    throw new TimeoutException("No such line among:\n" + string.Join("\n", lines));
                }
                Monitor.Wait(lines, left);
            }
        }
    }

    /// <summary>
    /// The JSON of the first "message:" or "response:" line not yet taken that has this member and passes the check.
    /// </summary>
    public JObject Expect(string kind, string member, Func<JObject, bool> check = null, int seconds = 20)
    {
        JObject Parse(string line) => JObject.Parse(line.Substring(kind.Length + 2));
        return Parse(Expect(line => line.StartsWith(kind + ": ") && Parse(line)[member] != null && (check == null || check(Parse(line))), seconds));
    }

    /// <summary>
    /// Ends standard input, as the main app closing the connection does, and tells whether the program then ended.
    /// </summary>
    public bool CloseInput()
    {
        process.StandardInput.Close();
        return process.WaitForExit(10000);
    }

    public void Dispose()
    {
        if (!CloseInput())
        {
            process.Kill();
        }
        process.Dispose();
        Directory.Delete(DataHome, true);
    }
}
