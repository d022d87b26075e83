namespace BelroRix.Core.Dns;

/// <summary>一次外部命令执行的结果。</summary>
public record CommandResult(int ExitCode, string StdOut, string StdErr);
