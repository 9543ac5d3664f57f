namespace ZalnoRia.Core.Windows.Processes;

/// <summary>子プロセスの実行結果を表す不変レコードです。</summary>
public sealed record ProcessResult
{
	/// <summary>プロセスの最終状態。</summary>
	public required ProcessOutcome Outcome { get; init; }

	/// <summary>
	/// プロセスが exit code で終了した場合の終了コード。
	///
	/// <para>
	/// <see cref="ProcessOutcome.Exited"/> の場合のみ有効。
	/// それ以外では null。
	/// </para>
	/// </summary>
	public int? ExitCode { get; init; }

	/// <summary>
	/// プロセス ID。Outcome が <see cref="ProcessOutcome.Exited"/>,
	/// <see cref="ProcessOutcome.TimedOut"/>, <see cref="ProcessOutcome.Running"/> の場合に設定されます。
	/// NotFound、ElevationDeclined では null。
	/// </summary>
	public int? ProcessId { get; init; }

	/// <summary>正常終了の結果を生成します。</summary>
	public static ProcessResult Exited(int exitCode, int? processId = null) => new()
	{
		Outcome = ProcessOutcome.Exited,
		ExitCode = exitCode,
		ProcessId = processId
	};

	/// <summary>実行ファイルが見つからなかった結果を生成します。</summary>
	public static ProcessResult NotFound() => new()
	{
		Outcome = ProcessOutcome.NotFound
	};

	/// <summary>起動に失敗した結果を生成します。</summary>
	public static ProcessResult StartFailed() => new()
	{
		Outcome = ProcessOutcome.StartFailed
	};

	/// <summary>時間内に終了しなかった結果を生成します。</summary>
	public static ProcessResult TimedOut(int? processId = null) => new()
	{
		Outcome = ProcessOutcome.TimedOut,
		ProcessId = processId
	};

	/// <summary>完了を待たずに起動だけした結果を生成します。</summary>
	public static ProcessResult Running(int processId) => new()
	{
		Outcome = ProcessOutcome.Running,
		ProcessId = processId
	};

	/// <summary>ユーザーが昇格を辞退した結果を生成します。</summary>
	public static ProcessResult ElevationDeclined() => new()
	{
		Outcome = ProcessOutcome.ElevationDeclined
	};
}
