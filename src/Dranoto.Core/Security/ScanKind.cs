/*
 * Lists the kinds of scan, numbered from one.
 */
namespace Dranoto.Core.Security;

/// <summary>
/// Quick is 1, so a default zero names no kind.
/// </summary>
public enum ScanKind { Quick = 1, Full, Custom, Offline }
