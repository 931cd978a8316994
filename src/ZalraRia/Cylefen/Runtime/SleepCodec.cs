using System;
using ZalraRia.Cylefen.Sleep;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cylefen.Runtime;

/// <summary>
/// One sleep ping. StationTotals asks for the totals of the stations as well.
/// </summary>
public sealed class SleepPing
{
	public static readonly SleepPing Instance = new SleepPing();

	/// <summary>The ping that does not ask for station totals.</summary>
	public static readonly SleepPing Legacy = new SleepPing(false);

	public bool StationTotals { get; }

	/// <summary>
	/// The parameterless ping asks for station totals.
	/// </summary>
	public SleepPing() : this(true) { }
	public SleepPing(bool stationTotals) { StationTotals = stationTotals; }
}

public sealed class SleepCodec : IOperationCodec<SleepPing, SleepState>
{
	readonly bool bedChanged;

	/// <param name="bedChanged">
	/// Whether requests are encoded as a bed change rather than a plain state request.
	/// </param>
	public SleepCodec(bool bedChanged) { this.bedChanged = bedChanged; }

	public byte[] EncodeRequest(SleepPing request)
	{
		return bedChanged
			? SleepCommands.EncodeBedChanged(request.StationTotals)
			: SleepCommands.EncodeStateRequest(request.StationTotals);
	}

	public SleepPing DecodeRequest(byte[] bytes)
	{
		// Both forms share one error variable; only the branch taken assigns it.
		bool valid = bedChanged
			? SleepCommands.TryDecodeBedChanged(bytes, out string error)
			: SleepCommands.TryDecodeStateRequest(bytes, out error);
		if (!valid) throw new FormatException(error);
		// Any valid request that is not exactly two bytes decodes as the legacy ping without
		// station totals, and its flag byte is not read.
		return bytes.Length != 2 ? SleepPing.Legacy : SleepPing.Instance;
	}

	public byte[] EncodeReply(SleepState reply) => SleepCommands.EncodeState(reply);

	public SleepState DecodeReply(byte[] bytes)
	{
		// Malformed replies throw rather than return a default state that looks valid.
		if (!SleepCommands.TryDecodeState(bytes, out SleepState state, out string error))
			throw new FormatException(error);
		return state;
	}
}
