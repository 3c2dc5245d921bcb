/*
 * Maps token spaces to one-letter codes and back.
 */
namespace QUAROTRO.Core.Anonymize;

public static class TokenSpaceExtensions
{
    /// <summary>
    /// Casts the enum's underlying value directly to a char.
    /// </summary>
    public static char Letter(this TokenSpace space) => (char)space;

    /// <summary>
    /// Unlisted letters, including lowercase ones, give null instead of throwing.
    /// </summary>
    public static TokenSpace? FromLetter(this char c) => c switch
    {
        'P' => TokenSpace.Profile,
        'M' => TokenSpace.Match,
        'A' => TokenSpace.Ancestor,
        'G' => TokenSpace.Group,
        'S' => TokenSpace.Surname,
        'L' => TokenSpace.Place,
        'N' => TokenSpace.TypedName,
        _ => null
    };
}
