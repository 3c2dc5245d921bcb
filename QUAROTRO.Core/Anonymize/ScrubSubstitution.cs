/*
 * Records pair the replaced text with its token; substitutions also carry ambiguity, resolution
 * and pick flags.
 */
namespace QUAROTRO.Core.Anonymize;

public sealed record ScrubSubstitution(
    string Original,
    string Token,
    bool Ambiguous,
    string? ResolvedName = null,
    bool Unresolved = false,
    bool Picked = false);

public sealed record NameMention(string Text, string Token, string Name);
