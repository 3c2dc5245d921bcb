/*
 * Opens a GDAT database read-only and answers the store interface's queries against it. Most
 * members forward to one shared query object or to repositories, and all of these wrap the same
 * database handle. A few members translate repository records into the core records. The name
 * dictionary builder gathers identifying strings first from the already loaded person index, then
 * from several tables in a single read. The store can only be created through OpenAsync, so every
 * instance starts with an opened database, and disposing the store disposes that database.
 */
using Dapper;
using QUAROTRO.Core.Anonymize;
using Gdat.Data;
using Gdat.Data.Repositories;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// The GDAT v3 implementation of <see cref="IQuarotroStore"/> — each call maps onto the matching
/// GdatDb query, with result rows translated to the neutral core records.
/// </summary>
public sealed class GdatStore : IQuarotroStore, IAsyncDisposable
{
    /// <summary>
    /// The one database handle that the query object and every repository below are built over, so
    /// they all read the same file.
    /// </summary>
    private readonly GdatDatabase _db;
    private readonly QuarotroQueries _queries;
    private readonly ProfileRepository _profiles;
    private readonly AhnentafelRepository _ahnentafels;
    private readonly PersonDetailRepository _personDetail;

    /// <summary>
    /// Private so that callers must go through OpenAsync, which opens the database before any
    /// helper is built around it.
    /// </summary>
    private GdatStore(GdatDatabase db)
    {
        _db = db;
        _queries = new QuarotroQueries(db);
        _profiles = new ProfileRepository(db);
        _ahnentafels = new AhnentafelRepository(db);
        _personDetail = new PersonDetailRepository(db);
    }

    /// <summary>
    /// The read-only open is awaited before construction, so if opening fails, the exception
    /// propagates and no store exists.
    /// </summary>
    public static async Task<GdatStore> OpenAsync(string path, CancellationToken ct = default) =>
        new(await GdatDatabase.OpenReadOnlyAsync(path, ct: ct));

    public string FilePath => _db.FilePath;
    /// <summary>
    /// Fixed descriptive values for this backend; they do not depend on what the file contains.
    /// </summary>
    public string Kind => "GDAT v3";
    public bool HasAncestorHubs => true;

    public Task<PersonIndex> LoadPersonsAsync(CancellationToken ct = default) => PersonIndex.LoadAsync(_db, ct);

    /// <summary>
    /// Builds the dictionary in two passes: first the in-memory person index, then strings read
    /// straight from the database, so values that never reached the index are still collected.
    /// </summary>
    public async Task<NameDictionary> BuildNameDictionaryAsync(PersonIndex persons, CancellationToken ct = default)
    {
        var dict = new NameDictionary();
        // pass 1: the in-memory person index (names + PersonGUIDs)
        foreach (var p in persons.All)
        {
            // A name is added both as a plain entry and as a full name tied to the person's id.
            if (p.Name is not null) { dict.AddEntry(p.Name); dict.AddFullName(p.Name, p.Id); }
            if (p.PersonGuid is not null) dict.AddEntry(p.PersonGuid);
        }
        // pass 2: identifying strings in the database (contact details, tree ids, surname
        // lists, match keys and names, relative links, ancestor names and places).
        var identifying = await _db.ReadAsync(async conn =>
        {
            // The WHERE clause drops only the rows where all six columns are null, so a row may
            // still carry nulls in some of them.
            var contactRows = (await conn.QueryAsync<(string? ContactName, string? ContactEmail, string? ContactPhone,
                string? WikiTreeId, string? FamilySearchId, string? SurnameList)>(
                """
                SELECT ContactName, ContactEmail, ContactPhone, WikiTreeId, FamilySearchId, SurnameList
                FROM Person
                WHERE ContactName IS NOT NULL OR ContactEmail IS NOT NULL OR ContactPhone IS NOT NULL
                   OR WikiTreeId IS NOT NULL OR FamilySearchId IS NOT NULL OR SurnameList IS NOT NULL
                """)).ToList();
            var matchKeys = (await conn.QueryAsync<(string MatchKey, string MatchName)>(
                "SELECT MatchKey, MatchName FROM MatchKeys")).ToList();
            var urls = (await conn.QueryAsync<string?>("SELECT TheURL FROM RelativeLinks WHERE TheURL IS NOT NULL")).ToList();
            // Grouping by both columns returns each name and surname pair once, however many
            // ahnentafel rows repeat it.
            var ahnNames = (await conn.QueryAsync<(string Name, string Surname)>(
                "SELECT Name, Surname FROM Ahnentafels GROUP BY Name, Surname")).ToList();
            // UNION removes duplicates across the two columns, so a place used as both a birth and
            // a death place comes back as one row.
            var places = (await conn.QueryAsync<string>(
                "SELECT DISTINCT BirthPlace FROM Ahnentafels UNION SELECT DISTINCT DeathPlace FROM Ahnentafels")).ToList();
            // All five queries run inside one ReadAsync callback, and the results are returned as
            // a tuple so the dictionary is filled after the connection work finishes.
            return (contactRows, matchKeys, urls, ahnNames, places);
        }, ct);
        foreach (var p in identifying.places) dict.AddPlace(p);
        foreach (var row in identifying.contactRows)
        {
            dict.AddEntry(row.ContactName);
            dict.AddEntry(row.ContactEmail);
            dict.AddEntry(row.ContactPhone);
            dict.AddEntry(row.WikiTreeId);
            dict.AddEntry(row.FamilySearchId);
            if (row.SurnameList is not null)
                foreach (var s in row.SurnameList.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    dict.AddSurname(s);
        }
        foreach (var row in identifying.matchKeys) { dict.AddEntry(row.MatchKey); dict.AddEntry(row.MatchName); }
        foreach (var url in identifying.urls) dict.AddEntry(url);
        foreach (var row in identifying.ahnNames) { dict.AddEntry(row.Name); dict.AddSurname(row.Surname); }
        // the database's own path and file name, which often embed the person's name
        dict.AddEntry(Path.GetFullPath(_db.FilePath));
        dict.AddEntry(Path.GetFileName(_db.FilePath));
        return dict;
    }

    /// <summary>
    /// Grouping by SourceCode before ToDictionary stops duplicate codes from throwing. With no
    /// ORDER BY, the name kept for a repeated code is whichever row the query returns first.
    /// </summary>
    public Task<IReadOnlyDictionary<int, string>> GetSourcesAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyDictionary<int, string>>(async conn =>
            (await conn.QueryAsync<(int SourceCode, string SourceName)>(
                    "SELECT SourceCode, SourceName FROM Sources"))
                .GroupBy(s => s.SourceCode)
                .ToDictionary(g => g.Key, g => g.First().SourceName),
            ct);

    /// <summary>
    /// The last two ProfileInfo fields are always null here, because only id, name and relative id
    /// are taken from the repository records.
    /// </summary>
    public async Task<IReadOnlyList<ProfileInfo>> GetProfilesAsync(CancellationToken ct = default) =>
        (await _profiles.GetAllAsync(ct)).Select(p => new ProfileInfo(p.Id, p.Name, p.RelativeId, null, null)).ToList();

    /// <summary>
    /// Copies the seven counts by position, so their order must match the DbSummary constructor's
    /// parameter order.
    /// </summary>
    public async Task<DbSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        var g = await _profiles.GetSummaryAsync(ct);
        return new DbSummary(g.ProfileCount, g.TesterCount, g.TreeAncestorCount, g.MatchListRowCount,
            g.SegmentMatchCount, g.IcwCount, g.AhnentafelRowCount);
    }

    /// <summary>
    /// Passes the filters, sort key and paging window through unchanged. The returned Total is
    /// meant to let callers page past the first limit rows.
    /// </summary>
    public Task<(IReadOnlyList<MatchRow> Rows, long Total)> GetMatchesAsync(
        long profileId, double minCm, double? maxCm, int? sourceCode, string? side, string? familyGroup,
        string sortBy, int offset, int limit, CancellationToken ct = default) =>
        _queries.GetMatchesAsync(profileId, minCm, maxCm, sourceCode, side, familyGroup, sortBy, offset, limit, ct);

    public Task<IReadOnlyList<(long ProfileId, string ProfileName, MatchRow Match)>> GetMatchProfilesAsync(
        long personId, CancellationToken ct = default) =>
        _queries.GetMatchProfilesAsync(personId, ct);

    public Task<(IReadOnlyList<IcwRow> Rows, long Total)> GetIcwAsync(
        long personId, double minCm, int offset, int limit, CancellationToken ct = default) =>
        _queries.GetIcwAsync(personId, minCm, offset, limit, ct);

    public Task<IReadOnlyList<IcwRow>> GetIcwPairAsync(long idA, long idB, CancellationToken ct = default) =>
        _queries.GetIcwPairAsync(idA, idB, ct);

    public Task<(IReadOnlyList<SharedMatchRow> Rows, long Total, long? Unlisted)> GetSharedMatchesAsync(
        long personId, long profileId, double minCm, int offset, int limit, CancellationToken ct = default) =>
        _queries.GetSharedMatchesAsync(personId, profileId, minCm, offset, limit, ct);

    public Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetSegmentsAsync(
        long personId, int? chr, int offset, int limit, CancellationToken ct = default) =>
        _queries.GetSegmentsAsync(personId, chr, offset, limit, ct);

    public Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetChromosomeOverlapAsync(
        long profilePersonId, int chr, double start, double end, double minCm, int offset, int limit, CancellationToken ct = default) =>
        _queries.GetChromosomeOverlapAsync(profilePersonId, chr, start, end, minCm, offset, limit, ct);

    /// <summary>
    /// Maps each ahnentafel entry one for one into an AncestorEntry, keeping the repository's
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<AncestorEntry>> GetAncestorsAsync(long ownerPersonId, CancellationToken ct = default) =>
        (await _ahnentafels.GetForOwnerAsync(ownerPersonId, ct))
        .Select(e => new AncestorEntry(e.Seq, e.Surname, e.Name, e.Sex, e.BirthYear, e.BirthPlace,
            e.DeathYear, e.DeathPlace, e.GroupName))
        .ToList();

    /// <summary>
    /// The optional person name and birth year come after the token in this signature, and they are
    /// forwarded in that same position.
    /// </summary>
    public Task<(IReadOnlyList<AncestorSearchRow> Rows, long Total)> SearchAncestorsAsync(
        string? surname, string? place, long? birthYearFrom, long? birthYearTo, long? profileId,
        int offset, int limit, CancellationToken ct = default,
        string? personName = null, long? personBirthYear = null) =>
        _queries.SearchAncestorsAsync(surname, place, birthYearFrom, birthYearTo, profileId, offset, limit,
            ct, personName, personBirthYear);

    public Task<IReadOnlyList<TreePersonRow>> SuggestTreePeopleAsync(string partial, int limit, CancellationToken ct = default) =>
        _queries.SuggestTreePeopleAsync(partial, limit, ct);

    public Task<IReadOnlyList<CommonAncestorRow>> GetCommonAncestorsAsync(long idA, long idB, CancellationToken ct = default) =>
        _queries.GetCommonAncestorsAsync(idA, idB, ct);

    public Task<IReadOnlyList<HubRow>> GetHubsAsync(long profileId, int top, CancellationToken ct = default) =>
        _queries.GetHubsAsync(profileId, top, ct);

    public Task<IReadOnlyList<HubMemberRow>> GetHubMembersAsync(long hubId, int limit, CancellationToken ct = default) =>
        _queries.GetHubMembersAsync(hubId, limit, ct);

    public Task<IReadOnlyList<PersonCandidateRow>> FindPersonCandidatesAsync(string query, int limit, CancellationToken ct = default) =>
        _queries.FindPersonCandidatesAsync(query, limit, ct);

    public Task<bool> HasNotesAsync(long personId, CancellationToken ct = default) =>
        _queries.HasNotesAsync(personId, ct);

    /// <summary>
    /// Only the creation date, update date and text of each note are carried into NoteRow.
    /// </summary>
    public async Task<IReadOnlyList<NoteRow>> GetNotesAsync(long personId, CancellationToken ct = default) =>
        (await _personDetail.GetNotesAsync(personId, ct)).Select(n => new NoteRow(n.DateCreated, n.DateUpdated, n.Text)).ToList();

    /// <summary>
    /// Ancestor entries are counted as ahnentafel entries by the query object.
    /// </summary>
    public Task<long> CountAncestorEntriesAsync(long personId, CancellationToken ct = default) =>
        _queries.CountAhnentafelEntriesAsync(personId, ct);

    public Task<long> CountHubMembershipsAsync(long personId, CancellationToken ct = default) =>
        _queries.CountHubMembershipsAsync(personId, ct);

    /// <summary>
    /// Disposes the shared database handle, which every repository and the query object depend on.
    /// </summary>
    public ValueTask DisposeAsync() => _db.DisposeAsync();
}
