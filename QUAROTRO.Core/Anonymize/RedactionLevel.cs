namespace QUAROTRO.Core.Anonymize;

/// <summary>
/// Declared first, Tokenized is this enum's default (zero) value.
/// </summary>
public enum RedactionLevel
{
    /// <summary>Profile / Match / Ancestor / Group tokens for all name types.</summary>
    Tokenized,

    /// <summary>Tier-A root-person names are tokenized; Tier-B other-match plain names pass through.</summary>
    Relaxed,
}
