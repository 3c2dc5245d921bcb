/*
 * Bundles the redaction level, the anonymization mode and a free-text flag that is off by default;
 * Default is one shared instance built with those defaults.
 */
namespace QUAROTRO.Core.Anonymize;

public sealed record RedactionPolicy
{
    public RedactionLevel Level { get; init; }
    public AnonymizationMode Mode { get; init; }
    public bool SendFreeText { get; init; } = false;
    public const string WithheldText = "[withheld: free-text excluded by privacy settings]";
    public static RedactionPolicy Default { get; } = new();
}
