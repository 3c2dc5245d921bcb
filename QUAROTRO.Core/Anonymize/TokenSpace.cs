/*
 * Names the token spaces, each valued by a one-letter character code.
 */
namespace QUAROTRO.Core.Anonymize;

public enum TokenSpace
{
    /// <summary>
    /// Char literals become their int code, so Profile equals 80.
    /// </summary>
    Profile   = 'P',
    Match     = 'M',
    Ancestor  = 'A',
    Group     = 'G',
    Surname   = 'S',
    Place     = 'L',
    TypedName = 'N',
}
