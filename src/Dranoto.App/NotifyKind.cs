/*
 * Names four notification levels; the VPN page passes Success when the free VPN connects.
 */
using Dranoto.Core.Security;

namespace Dranoto.App;

public enum NotifyKind
{
    Info,
    Success,
    Warning,
    Critical,
}
