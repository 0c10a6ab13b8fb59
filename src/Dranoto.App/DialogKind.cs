/*
 * Names five dialog categories, from plain information through warning and danger to success.
 */
using System.Windows;

namespace Dranoto.App;

public enum DialogKind
{
    Info,
    Question,
    Warning,
    Danger,
    Success,
}
