using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// The storage backend: reads method 2 (SQLite database) and method 1
/// (delimited text export).
///
/// Concurrency: store queries are independently awaitable and may overlap;
/// correctness for multi-step operations (write-then-read, anonymize-then-send)
/// is the caller's responsibility. Implementations must not be shared
/// across processes.
/// </summary>
public interface IQuarotroStore : System.IAsyncDisposable
{
    string FilePath { get; }
    /// <summary>
    /// Method-2-only queries below return empty for a Method1Tsv store, so check this before
    /// reading an empty result as "no data".
    /// </summary>
    string Kind { get; }   // e.g. "GDAT v3", "AlnoTro gather"
    /// <summary>
    /// When false, GetHubsAsync returns empty, so an empty hub list then does not mean there are no
    /// common ancestors.
    /// </summary>
    bool HasAncestorHubs { get; }

    /// <summary>
    /// The PersonIndex returned here is the input BuildNameDictionaryAsync takes, so persons must
    /// be loaded before the name dictionary is built.
    /// </summary>
    Task<PersonIndex> LoadPersonsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the in-tree ancestors of <paramref name="ownerPersonId"/>.
    /// Method-2 only; returns an empty list for Method-1.
    /// </summary>
    Task<IReadOnlyList<AncestorEntry>> GetAncestorsAsync(long ownerPersonId, CancellationToken ct = default);

    /// <summary>
    /// Searches matched profiles' ahnentafels for an ancestor whose
    /// surname/place/birth year fall into the given bands — every filter is
    /// optional (null = unconstrained).
    /// Method-2 only; returns an empty page for Method-1. <paramref name="profileId"/>
    /// narrows to one profile; null searches every profile.
    /// </summary>
    Task<(IReadOnlyList<AncestorSearchRow> Rows, long Total)> SearchAncestorsAsync(
        string? surname, string? place, long? birthYearFrom, long? birthYearTo,
        long? profileId, int offset, int limit, CancellationToken ct = default,
        string? personName = null, long? personBirthYear = null);

    /// <summary>
    /// The profiles in which <paramref name="personId"/> appears as a match,
    /// each with its match row.
    /// </summary>
    Task<IReadOnlyList<(long ProfileId, string ProfileName, MatchRow Match)>>
        GetMatchProfilesAsync(long personId, CancellationToken ct = default);

    /// <summary>
    /// "In Common With" for a person — every other tree person who shares a
    /// segment with <paramref name="personId"/>, ranked by strongest shared
    /// centimorgan value. Method-1 (TSV) always yields empty.
    /// </summary>
    Task<(IReadOnlyList<IcwRow> Rows, long Total)> GetIcwAsync(
        long personId, double minCm, int offset, int limit, CancellationToken ct = default);

    /// <summary>
    /// "In Common With" scoped to the pair <paramref name="idA"/> /
    /// <paramref name="idB"/>.
    /// </summary>
    Task<IReadOnlyList<IcwRow>> GetIcwPairAsync(long idA, long idB, CancellationToken ct = default);

    /// <summary>
    /// The Shared Matches view — tree persons who share a segment with
    /// <paramref name="personId"/>, scoped to <paramref name="profileId"/>.
    /// Method-1 (TSV) always yields empty.
    /// </summary>
    Task<(IReadOnlyList<SharedMatchRow> Rows, long Total, long? Unlisted)> GetSharedMatchesAsync(
        long personId, long profileId, double minCm, int offset, int limit, CancellationToken ct = default);

    /// <summary>
    /// A null chr returns segments on every chromosome. Offset and limit page the rows, while Total
    /// is returned beside them for the full count.
    /// </summary>
    Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetSegmentsAsync(
        long personId, int? chr, int offset, int limit, CancellationToken ct = default);

    /// <summary>
    /// Segments from matches that share at least minCm of overlap with the tree person's
    /// own segment on (chr, start..end). Used to resolve a cluster "~start/~end" range
    /// to actual shared matches.
    /// </summary>
    Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetChromosomeOverlapAsync(
        long profilePersonId, int chr, double start, double end, double minCm,
        int offset, int limit, CancellationToken ct = default);

    /// <summary>
    /// Maps integer source codes to names; GetMatchesAsync filters by an integer source code.
    /// </summary>
    Task<IReadOnlyDictionary<int, string>> GetSourcesAsync(CancellationToken ct = default);

    /// <summary>
    /// Lists the profiles whose ids the profile-scoped queries below take as profileId.
    /// </summary>
    Task<IReadOnlyList<ProfileInfo>> GetProfilesAsync(CancellationToken ct = default);

    /// <summary>
    /// Matches for one profile, with server-side sort/paging.
    ///
    /// side, familyGroup, minCm (0 = no floor) and maxCm push scope and cM
    /// bounds down to the query rather than filtering one page client-side.
    /// </summary>
    Task<(IReadOnlyList<MatchRow> Rows, long Total)> GetMatchesAsync(
        long profileId, double minCm, double? maxCm, int? sourceCode,
        string? side, string? familyGroup,
        string? sortBy, int offset, int limit,
        CancellationToken ct = default);

    Task<DbSummary> GetSummaryAsync(CancellationToken ct = default);

    /// <summary>
    /// Build the anonymizer's real-name dictionary for this store.
    /// </summary>
    Task<NameDictionary> BuildNameDictionaryAsync(
        PersonIndex persons, CancellationToken ct = default);

    /// <summary>Tree people whose names match <paramref name="partial"/>.</summary>
    Task<IReadOnlyList<TreePersonRow>> SuggestTreePeopleAsync(string partial, int limit, CancellationToken ct = default);

    /// <summary>
    /// Ancestors that two tree people's ahnentafels have in common.
    /// Method-2 only; empty for Method-1 (no ahnentafel store).
    /// </summary>
    Task<IReadOnlyList<CommonAncestorRow>> GetCommonAncestorsAsync(long idA, long idB, CancellationToken ct = default);

    /// <summary>
    /// Common-ancestor hubs for one profile, up to <paramref name="top"/> hubs.
    /// Method-2 only with hub tables present (<see cref="HasAncestorHubs"/>); empty otherwise.
    /// </summary>
    Task<IReadOnlyList<HubRow>> GetHubsAsync(long profileId, int top, CancellationToken ct = default);

    /// <summary>
    /// Members of one common-ancestor hub. Method-2 only; empty otherwise.
    /// </summary>
    Task<IReadOnlyList<HubMemberRow>> GetHubMembersAsync(long hubId, int limit, CancellationToken ct = default);

    /// <summary>
    /// Search tree people by name.
    /// </summary>
    Task<IReadOnlyList<PersonCandidateRow>> FindPersonCandidatesAsync(string query, int limit, CancellationToken ct = default);

    /// <summary>
    /// True when <paramref name="personId"/> already has a note of their own.
    /// </summary>
    Task<bool> HasNotesAsync(long personId, CancellationToken ct = default);

    /// <summary>
    /// Returns the person's note rows; HasNotesAsync answers the yes/no question when the rows
    /// themselves are not needed.
    /// </summary>
    Task<IReadOnlyList<NoteRow>> GetNotesAsync(long personId, CancellationToken ct = default);

    /// <summary>
    /// How many ahnentafel rows point at <paramref name="personId"/>.
    /// </summary>
    Task<long> CountAncestorEntriesAsync(long personId, CancellationToken ct = default);

    /// <summary>
    /// This counts hub memberships, alongside CountAncestorEntriesAsync for ahnentafel rows, to
    /// show how widely a person is referenced.
    /// </summary>
    Task<long> CountHubMembershipsAsync(long personId, CancellationToken ct = default);
}
