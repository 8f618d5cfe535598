using System;

namespace Lanrenor;



/// <summary>
/// Where Lanrenor's texts are translated; the program sets translator to its own lookup. Without
/// one, callers fall back to their own text.
/// </summary>
public static class Localize
{
    public static Func<string, object[], string>? translator;
}
