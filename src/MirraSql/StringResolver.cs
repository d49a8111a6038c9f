using System.Globalization;

/// <summary>
/// Resolves the program's hidden strings by id; the id itself, as invariant text, stands for the
/// string.
/// </summary>
internal static class StringResolver
{
    public static string ca(int id) => id.ToString(CultureInfo.InvariantCulture);
}
