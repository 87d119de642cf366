/*
 * Starts a library script under cmd.exe with piped input and output, passes each output line to a
 * callback, and lets SendAsync type lines into the script while it runs. BatchSequence calls such
 * a run function for each entry in turn and reports each step's state through a progress callback.
 * The running process is held in a field only between start and exit, the window in which
 * SendAsync works.
 */
using System.Diagnostics;
using System.IO;

namespace Calroria.Ctc.Desktop;

/// <summary>Runs one batch script with cmd.exe, its output passed on as it arrives.</summary>
public sealed class ScriptProcess
{
    private Process? process;

    public async Task<int> RunAsync(ScriptEntry entry, IReadOnlyDictionary<string, string> variables, Action<string> output, CancellationToken token)
    {
        Validate(entry);
        // /d skips cmd's AutoRun commands, and with /s cmd strips only the outer pair of quotes,
        // leaving the script path quoted so paths with spaces work.
        var start = new ProcessStartInfo("cmd.exe", $"/d /s /c \"\"{entry.FilePath}\"\"")
        {
            WorkingDirectory = entry.WorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (name, value) in variables) start.Environment[name] = value;
        // The helper folder goes first on PATH, so its programs are found before same-named ones
        // elsewhere; this runs after the caller's variables are copied in.
        start.Environment["PATH"] = ResolveHelperDirectory(entry.HelperDirectory, null) + Path.PathSeparator + start.Environment["PATH"];
        using var running = new Process { StartInfo = start };
        // A null Data marks the end of a stream and is skipped; lines from standard output and
        // standard error reach the same callback, each with a newline added.
        running.OutputDataReceived += (_, e) => { if (e.Data is not null) output(e.Data + Environment.NewLine); };
        running.ErrorDataReceived += (_, e) => { if (e.Data is not null) output(e.Data + Environment.NewLine); };
        running.Start();
        // Set only after Start succeeds and cleared in finally, so SendAsync throws
        // InvalidOperationException outside a run.
        process = running;
        try
        {
            running.BeginOutputReadLine();
            running.BeginErrorReadLine();
            await running.WaitForExitAsync(token);
            return running.ExitCode;
        }
        catch (OperationCanceledException)
        {
            // Cancelling kills cmd.exe with every child process it started, waits for them to
            // exit, then rethrows the cancellation.
            running.Kill(entireProcessTree: true);
            await running.WaitForExitAsync(CancellationToken.None);
            throw;
        }
        finally { process = null; }
    }

    public async Task SendAsync(string text)
    {
        var running = process ?? throw new InvalidOperationException("No script is running.");
        await running.StandardInput.WriteLineAsync(text);
        await running.StandardInput.FlushAsync();
    }

    public static void Validate(ScriptEntry entry)
    {
        if (!File.Exists(entry.FilePath)) throw new FileNotFoundException($"{entry.Name}: the script file {entry.FilePath} is missing.");
        if (!Directory.Exists(entry.WorkingDirectory)) throw new DirectoryNotFoundException($"{entry.Name}: the working folder {entry.WorkingDirectory} is missing.");
        var helper = ResolveHelperDirectory(entry.HelperDirectory, null);
        if (!Directory.Exists(helper)) throw new DirectoryNotFoundException($"{entry.Name}: the helper folder {helper} is missing.");
    }

    /// <summary>
    /// Example: an empty helper setting with no base directory gives the application folder plus
    /// "native".
    /// </summary>
    public static string ResolveHelperDirectory(string configured, string? baseDirectory) =>
        string.IsNullOrWhiteSpace(configured) ? Path.Combine(baseDirectory ?? AppContext.BaseDirectory, "native") : configured;
}

/// <summary>Runs queued scripts in order; a non-zero exit code ends the sequence.</summary>
public static class BatchSequence
{
    public static async Task RunAsync(IReadOnlyList<ScriptEntry> entries, Func<ScriptEntry, CancellationToken, Task<int>> run, Action<int, string> progress, CancellationToken token)
    {
        for (var index = 0; index < entries.Count; index++)
        {
            // Cancellation is checked before each step, so a stop between steps gives the
            // remaining steps no progress call.
            token.ThrowIfCancellationRequested();
            progress(index, "Running");
            int exitCode;
            try { exitCode = await run(entries[index], token); }
            catch (OperationCanceledException) { progress(index, "Stopped"); throw; }
            catch (Exception ex) { progress(index, "Failed: " + ex.Message); throw; }
            if (exitCode != 0)
            {
                progress(index, $"Failed · exit code {exitCode}");
                // Example: if step 2 of 3 exits with 1, it is marked "Failed · exit code 1", the
                // thrown message names step 2, and step 3 never receives a progress call.
                throw new InvalidOperationException($"Step {index + 1} ({entries[index].Name}) ended with exit code {exitCode}; the later steps were not run.");
            }
            progress(index, "Completed · exit code 0");
        }
    }
}
