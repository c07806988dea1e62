/*
 * Yields a fallback for null or empty strings; whitespace-only strings pass through.
 */
namespace Norrabex.Helpers;

public static class StringExtensions
{
    public static string Or(this string? value, string fallback)
    {
        return string.IsNullOrEmpty(value) ? fallback : value;
    }
}
