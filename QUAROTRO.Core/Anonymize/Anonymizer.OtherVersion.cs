using System;
using System.Linq;
using QUAROTRO.Core.Gdat;

namespace QUAROTRO.Core.Anonymize
{
    /// <summary>
    /// Produces the tokenised text that is actually sent to the model.
    ///
    /// Every outbound piece of tool output passes through here. Person tokens stay consistent
    /// across calls within a session, so the model can keep reasoning about the same pseudonymised
    /// person without ever seeing their real identity.
    /// </summary>
    public sealed class Anonymizer
    {
        private readonly PersonIndex _persons;

        public Anonymizer(PseudonymMap map, PersonIndex persons, RedactionPolicy policy)
        {
            _persons = persons;
            Policy = policy;
            Map = map;
        }

        public RedactionPolicy Policy { get; }
        public PseudonymMap Map { get; }

        private bool Passthrough => Policy.Mode == AnonymizationMode.RealNames;

        /// <summary>
        /// The outbound token for a person. In pseudonymous mode this is a stable bracketed token,
        /// with a separate token space for tree ancestors. In real-names mode it is just their name.
        /// </summary>
        public string PersonToken(long personId)
        {
            var person = _persons.Find(personId);
            // An id missing from the index still gets a placeholder rather than an exception, and
            // no token is minted for it.
            if (person is null) return $"[unknown person {personId}]";
            if (Passthrough) return person.Name ?? $"person {personId}";

            // Key the token on the person's GUID when there is one, otherwise on the id.
            var space = person.IsTreeAncestor ? TokenSpace.Ancestor : TokenSpace.Match;
            // Prefixing "guid:" and "id:" keeps a GUID and a numeric id from ever colliding as the
            // same key within a token space.
            var ident = person.PersonGuid is not null ? "guid:" + person.PersonGuid : $"id:{person.Id}";
            // The real name is passed only as the value the map keeps for this token; the returned
            // text contains the token alone.
            return Bracket(Map.GetOrMint(space, ident, person.Name ?? $"person {personId}"));
        }

        public string ProfileToken(long profileId, string? profileName)
        {
            if (Passthrough) return profileName ?? $"profile {profileId}";
            // Profiles are keyed by id only, so renaming a profile keeps its token.
            return Bracket(Map.GetOrMint(TokenSpace.Profile, $"profile:{profileId}", profileName ?? $"profile {profileId}"));
        }

        /// <summary>
        /// A surname is tokenised unless real names are in use or the level is
        /// <see cref="RedactionLevel.Relaxed"/>.
        /// </summary>
        public string? SurnameToken(string? surname)
        {
            if (string.IsNullOrWhiteSpace(surname)) return null;
            // Relaxed sends surnames and places in clear but still tokenises people and groups.
            if (Passthrough || Policy.Level == RedactionLevel.Relaxed) return surname.Trim();
            return Bracket(Map.GetOrMint(TokenSpace.Surname, Normalize(surname), surname.Trim()));
        }

        /// <summary>A place name, tokenised unless real names are in use or the level is relaxed.</summary>
        public string? PlaceToken(string? place)
        {
            if (string.IsNullOrWhiteSpace(place)) return null;
            if (Passthrough || Policy.Level == RedactionLevel.Relaxed) return place.Trim();
            return Bracket(Map.GetOrMint(TokenSpace.Place, Normalize(place), place.Trim()));
        }

        /// <summary>A user-defined group name.</summary>
        public string? GroupToken(string? groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName)) return null;
            // Groups ignore the Relaxed level and are tokenised whenever names are pseudonymous.
            if (Passthrough) return groupName.Trim();
            return Bracket(Map.GetOrMint(TokenSpace.Group, Normalize(groupName), groupName.Trim()));
        }

        /// <summary>
        /// A surname list separated by commas or semicolons. Each entry is tokenised independently,
        /// so two people sharing a surname still share its token.
        /// </summary>
        public string? SurnameListTokens(string? surnameList)
        {
            if (string.IsNullOrWhiteSpace(surnameList)) return null;
            var parts = surnameList.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // Joined with ", " whatever the input separators, e.g. "Smith; jones,SMITH" gives two
            // identical Smith tokens and one Jones token.
            return string.Join(", ", parts.Select(SurnameToken).Where(t => t is not null));
        }

        /// <summary>
        /// Free text from log files: group descriptions, source texts. Withheld unless the user has
        /// opted in, because this is the least structured and most likely carrier of accidental
        /// personal data.
        /// </summary>
        public string? FreeText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Real-names mode passes free text through even when SendFreeText is off.
            if (Passthrough || Policy.SendFreeText) return text;
            return "[withheld: free-text excluded by privacy settings]";
        }

        private static string Bracket(string token) => "[" + token + "]";

        /// <summary>
        /// Case and inner spacing are folded, e.g. " van  der Berg" and "VAN DER BERG" map to one
        /// token; the minted entry keeps the first trimmed spelling seen.
        /// </summary>
        private static string Normalize(string value) =>
            string.Join(' ', value.Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
