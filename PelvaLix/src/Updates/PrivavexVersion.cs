/*
 * Holds the current version string as a compile-time constant.
 */
namespace PelvaLix.Updates;

internal static class PrivavexVersion
{
    public const string Current = "1.8.0";
}
