namespace Dranoto.Core.Security;

/// <summary>A recent Controlled Folder Access block (an app writing under a protected folder).</summary>
public sealed record CfaBlock(string App, string Target, DateTime When);
