/*
 * Starts an executable with no window, captures both output streams and returns the exit code with
 * the full text of each stream. If cancelled, it kills the process tree and rethrows.
 */
using System.Diagnostics;

namespace BelroRix.Core.Dns;

public sealed class ProcessCommandRunner : ICommandRunner
{
    public async Task<CommandResult> RunAsync(string exe, string args, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var p = new Process { StartInfo = psi };
        p.Start();
        // Both streams are read before waiting for exit, so a full pipe buffer cannot stall the
        // child process.
        var stdoutTask = p.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = p.StandardError.ReadToEndAsync(ct);
        try
        {
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            if (!p.HasExited)
                p.Kill(entireProcessTree: true);
            throw;
        }
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        return new CommandResult(p.ExitCode, stdout, stderr);
    }
}
