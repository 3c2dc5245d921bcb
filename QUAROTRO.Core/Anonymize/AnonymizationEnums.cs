/*
 * Anonymization settings enums. The TokenSpace values are the token letters.
 */
namespace QUAROTRO.Core.Anonymize;

public enum AnonymizationMode
{
    Full,
    RealNames,
}

public enum RedactionLevel
{
    Tokenized,
    Relaxed,
}

public enum TokenSpace
{
    Profile = 'P',
    Match = 'M',
    Ancestor = 'A',
    Group = 'G',
    Surname = 'S',
    Place = 'L',
}
