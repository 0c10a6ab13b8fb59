/*
 * Plain data holders: a selectable item with kind, name, path and byte size shown through
 * Fmt.Bytes, selected by default, plus an immutable From/To record with its time.
 */
using System.IO;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

public sealed class MoveCandidate
{
	public required string Kind { get; init; }
	public required string Name { get; init; }
	public required string Path { get; init; }
	public long Size { get; init; }
	public string SizeText => Fmt.Bytes(Size);
	public string Note { get; init; } = "";
	public bool Selected { get; set; } = true;
}

public sealed record MoveRecord(string Kind, string From, string To, DateTime When, string? KnownFolder = null);
