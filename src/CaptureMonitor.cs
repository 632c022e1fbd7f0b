/*
 * Runs the external capture core and turns what it prints into events. The core writes one JSON
 * object a line on standard output, each with a type (started, running about once a second,
 * stopped, error) and the CoreStatusMessage fields under the same names; any other line, and all
 * of standard error, is passed on as a log message. A stop is asked for by the line "stop" on the
 * core's standard input. Besides capturing, the core has a validate mode (--validate), which checks
 * the options and filter and answers with one valid or error line, and a clean-up mode (--cleanup).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;

namespace NexusPacketSniffer;

/// <summary>
/// One status line of the capture core. The lower-case field names are the JSON names.
/// </summary>
public class CoreStatusMessage
{
    public string type = "";
    public string? file;
    public long elapsed;
    public long packets;
    public long bytes;
    public long fileSize;
    public Dictionary<string, long>? ifaces;
    public string? reason;
    public string? code;
    public string? message;

    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    /// <summary>
    /// The message on one output line, or null when the line is not a status object.
    /// </summary>
    public static CoreStatusMessage? Parse(string line)
    {
        if (!line.TrimStart().StartsWith('{')) return null;
        try
        {
            return JsonSerializer.Deserialize<CoreStatusMessage>(line, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

public class CaptureMonitor
{
    public event Action<CoreStatusMessage>? Started;
    public event Action<CoreStatusMessage>? Running;
    public event Action<CoreStatusMessage>? Stopped;
    public event Action<CoreStatusMessage>? Error;
    public event Action<string>? LogMessage;

    private volatile bool _isRunning;
    private Process? _process;
    /// <summary>
    /// Completes once the running core's output is read to the end, it has exited and its last
    /// event is raised.
    /// </summary>
    private Task _done = Task.CompletedTask;

    /// <summary>
    /// True from Start until the core reports stopped or error, or exits.
    /// </summary>
    public bool IsRunning => _isRunning;

    /// <summary>
    /// Launches the core with the given arguments; throws when it can't be started.
    /// </summary>
    public void Start(string corePath, string args)
    {
        var process = new Process { StartInfo = CoreStartInfo(corePath, args) };
        process.StartInfo.RedirectStandardInput = true;
        process.StartInfo.RedirectStandardError = true;
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) LogMessage?.Invoke(e.Data); };
        process.Start();
        process.BeginErrorReadLine();
        _process = process;
        _isRunning = true;
        _done = Task.Run(() => ReadOutput(process));
    }

    private async Task ReadOutput(Process process)
    {
        bool ended = false;
        string? line;
        while ((line = await process.StandardOutput.ReadLineAsync()) != null)
        {
            var msg = CoreStatusMessage.Parse(line);
            if (msg == null)
            {
                LogMessage?.Invoke(line);
                continue;
            }
            switch (msg.type)
            {
                case "started": Started?.Invoke(msg); break;
                case "running": Running?.Invoke(msg); break;
                case "stopped":
                    ended = true;
                    _isRunning = false;
                    Stopped?.Invoke(msg);
                    break;
                case "error":
                    ended = true;
                    _isRunning = false;
                    Error?.Invoke(msg);
                    break;
                default: LogMessage?.Invoke(line); break;
            }
        }
        await process.WaitForExitAsync();
        if (!ended)
        {
            _isRunning = false;
            Error?.Invoke(new CoreStatusMessage
            {
                type = "error",
                code = process.ExitCode.ToString(),
                message = "Capture core exited without a final status."
            });
        }
    }

    /// <summary>
    /// Asks the running core to stop and completes when it is done; a core that has not exited
    /// within five seconds is killed. With nothing running it returns at once.
    /// </summary>
    public async Task Stop()
    {
        var process = _process;
        var done = _done;
        if (process == null || done.IsCompleted) return;
        try
        {
            await process.StandardInput.WriteLineAsync("stop");
            await process.StandardInput.FlushAsync();
        }
        catch (System.IO.IOException)
        {
            // The core has already closed its input on the way out.
        }

        if (await Task.WhenAny(done, Task.Delay(TimeSpan.FromSeconds(5))) != done)
        {
            LogMessage?.Invoke("Capture core did not stop in time; killing it.");
            try { process.Kill(true); } catch (InvalidOperationException) { }
        }
        await done;
    }

    /// <summary>
    /// Runs the core in validate mode on the preview arguments. Item1 tells whether the core
    /// accepts them, Item2 is its message, or why the core could not be run.
    /// </summary>
    public static async Task<(bool, string)> ValidateFilter(string corePath, string args)
    {
        try
        {
            using var process = Process.Start(CoreStartInfo(corePath, "--validate " + args))!;
            string output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            CoreStatusMessage? result = null;
            foreach (var line in output.Split('\n'))
            {
                result = CoreStatusMessage.Parse(line) ?? result;
            }
            if (result?.type == "valid") return (true, result.message ?? "");
            return (false, result?.message ?? $"Capture core exited with code {process.ExitCode}.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Runs the core in clean-up mode and waits briefly; any failure is ignored.
    /// </summary>
    public static void CleanupDriver(string corePath)
    {
        try
        {
            using var process = Process.Start(CoreStartInfo(corePath, "--cleanup"));
            process?.WaitForExit(3000);
        }
        catch
        {
        }
    }

    private static ProcessStartInfo CoreStartInfo(string corePath, string args) => new(corePath, args)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true
    };
}
