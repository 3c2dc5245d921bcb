namespace QUAROTRO.Core.Anonymize;

/// <summary>
/// Controls how deeply personal data is redacted before leaving the device.
///
///   Full      — Every name (Tier-A and Tier-B) is replaced with a token.
///               This is the most conservative mode and the original behaviour.
///               "Unknown (unrooted)" and similar sentinel strings are preserved.
///
///   RealNames — Tier-B non-root third-party names (grandparents, siblings, etc.)
///               are sent as their real text. Only Tier-A names (the workspace
///               owner and the account/owner field) are tokenised.
///               The AI's answers will contain real third-party names.
///               Root-person matches are still tokenised so ownership stays private.
/// </summary>
public enum AnonymizationMode
{
    /// <summary>
    /// This is the zero value, so a default-initialised mode gets the most conservative redaction.
    /// </summary>
    Full      = 0,  // Today's behaviour — tokenize everything
    /// <summary>
    /// This relaxes only Tier-B names, so choosing it never sends the owner or root-person matches
    /// untokenised.
    /// </summary>
    RealNames = 1,  // Real 3rd-party names; keep owner + account_owner as tokens
}
