/*
 * Defines two exception types, each carrying a code beside its message, with static Throw helpers
 * that raise them.
 */
using System.Diagnostics.CodeAnalysis;

namespace Norrabex;

public class CaughtException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;

    /// <summary>
    /// Marked DoesNotReturn so nullable flow analysis treats code after a Throw call as
    /// unreachable.
    /// </summary>
    [DoesNotReturn]
    public static void Throw(string code, string message)
    {
        throw new CaughtException(code, message);
    }
}

public class UncaughtException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;

    [DoesNotReturn]
    public static void Throw(string code, string message)
    {
        throw new UncaughtException(code, message);
    }
}
