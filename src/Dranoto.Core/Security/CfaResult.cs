/*
 * Pairs apps allowed through the shield with blocks awaiting a manual decision.
 */
namespace Dranoto.Core.Security;

public sealed record CfaResult(List<string> Allowed, List<CfaBlock> NeedsYou);
