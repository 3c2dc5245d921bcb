/*
 * Declares the read operations over an open data file. Every method is asynchronous and takes a
 * cancellation token, and disposal goes through IAsyncDisposable. LoadPersonsAsync returns the
 * PersonIndex that BuildNameDictionaryAsync needs, so persons are loaded first. Many queries page
 * with offset and limit and return the page together with a long Total.
 */
namespace QUAROTRO.Core.Gdat;

/// <summary>
/// The gateway from app code to a QUAROTRO data file.
/// </summary>
public interface IQuarotroStore : IAsyncDisposable
{
    string FilePath { get; }
    /// <summary>
    /// SystemPromptBuilder inserts this value into the prompt as the database kind.
    /// </summary>
    string Kind { get; }

    Task<PersonIndex> LoadPersonsAsync(CancellationToken ct = default);
    Task<Anonymize.NameDictionary> BuildNameDictionaryAsync(PersonIndex persons, CancellationToken ct = default);
    Task<IReadOnlyDictionary<int, string>> GetSourcesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<ProfileInfo>> GetProfilesAsync(CancellationToken ct = default);
    Task<DbSummary> GetSummaryAsync(CancellationToken ct = default);

    /// <summary>
    /// Most filters are nullable, so callers can leave them unset. sortBy is a plain string. The
    /// prompt tells the model to lean on minCm and paging here.
    /// </summary>
    Task<(IReadOnlyList<MatchRow> Rows, long Total)> GetMatchesAsync(
        long profileId, double minCm, double? maxCm, int? sourceCode, string? side,
        string? familyGroup, string sortBy, int offset, int limit, CancellationToken ct = default);

    /// <summary>
    /// Each tuple pairs a profile id and name with a match row for personId.
    /// </summary>
    Task<IReadOnlyList<(long ProfileId, string ProfileName, MatchRow Match)>> GetMatchProfilesAsync(long personId, CancellationToken ct = default);

    Task<(IReadOnlyList<IcwRow> Rows, long Total)> GetIcwAsync(long personId, double minCm, int offset, int limit, CancellationToken ct = default);
    Task<IReadOnlyList<IcwRow>> GetIcwPairAsync(long idA, long idB, CancellationToken ct = default);

    /// <summary>
    /// chr is optional here, unlike in GetChromosomeOverlapAsync.
    /// </summary>
    Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetSegmentsAsync(
        long personId, int? chr, int offset, int limit, CancellationToken ct = default);

    /// <summary>
    /// Queries one chromosome between start and end for a profile's person id, filtered by minCm
    /// and paged.
    /// </summary>
    Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetChromosomeOverlapAsync(
        long profilePersonId, int chr, double start, double end, double minCm, int offset, int limit, CancellationToken ct = default);

    Task<IReadOnlyList<AncestorEntry>> GetAncestorsAsync(long ownerPersonId, CancellationToken ct = default);

    /// <summary>
    /// Every search criterion is nullable, so any subset can be combined. The birth years give a
    /// from–to pair, and offset and limit page the rows.
    /// </summary>
    Task<(IReadOnlyList<AncestorSearchRow> Rows, long Total)> SearchAncestorsAsync(
        string? surname, string? place, long? birthYearFrom, long? birthYearTo, long? profileId,
        int offset, int limit, CancellationToken ct = default);

    Task<IReadOnlyList<CommonAncestorRow>> GetCommonAncestorsAsync(long idA, long idB, CancellationToken ct = default);

    /// <summary>
    /// top bounds how many hub rows come back. GetHubMembersAsync takes a hub id.
    /// </summary>
    Task<IReadOnlyList<HubRow>> GetHubsAsync(long profileId, int top, CancellationToken ct = default);
    Task<IReadOnlyList<HubMemberRow>> GetHubMembersAsync(long hubId, int limit, CancellationToken ct = default);

    /// <summary>
    /// Resolves a bare person name to candidate rows.
    /// </summary>
    Task<IReadOnlyList<PersonCandidateRow>> FindPersonCandidatesAsync(string query, int limit, CancellationToken ct = default);

    /// <summary>
    /// Whether <paramref name="personId"/> has any research notes.
    /// </summary>
    Task<bool> HasNotesAsync(long personId, CancellationToken ct = default);

    /// <summary>
    /// The research notes attached to <paramref name="personId"/>.
    /// </summary>
    Task<IReadOnlyList<NoteRow>> GetNotesAsync(long personId, CancellationToken ct = default);

    /// <summary>
    /// Number of ancestor entries for <paramref name="personId"/>.
    /// </summary>
    Task<long> CountAncestorEntriesAsync(long personId, CancellationToken ct = default);

    /// <summary>Number of hub memberships for <paramref name="personId"/>.</summary>
    Task<long> CountHubMembershipsAsync(long personId, CancellationToken ct = default);
}
