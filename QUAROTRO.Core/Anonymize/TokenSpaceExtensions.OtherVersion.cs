/*
 * Converts between a TokenSpace and its one-letter token code, casting the enum value to a char
 * and parsing a letter back.
 */
namespace QUAROTRO.Core.Anonymize;

// Token letters: one letter per token category.
public static class TokenSpaceExtensions
{
    public static char Letter(this TokenSpace space) => (char)space;

    /// <summary>
    /// Any letter other than the six listed yields null rather than throwing.
    /// </summary>
    public static TokenSpace? FromLetter(char c) => c switch
    {
        'P' => TokenSpace.Profile,
        'M' => TokenSpace.Match,
        'A' => TokenSpace.Ancestor,
        'G' => TokenSpace.Group,
        'S' => TokenSpace.Surname,
        'L' => TokenSpace.Place,
        _ => null,
    };
}
