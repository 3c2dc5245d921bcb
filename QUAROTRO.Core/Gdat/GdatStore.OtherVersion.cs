/*
 * Exposes a GDAT database, opened read-only, through the IQuarotroStore interface. OpenAsync opens
 * the file, and the private constructor builds one QuarotroQueries helper and three repositories,
 * all over that one database instance. Most lookups are passed straight to QuarotroQueries.
 * Profiles, the summary, ancestors and notes come from the repositories and are copied into the
 * store's own record types. BuildNameDictionaryAsync collects identifying strings from the loaded
 * person index, from one raw read of several tables and from the file path. DisposeAsync passes
 * disposal on to the shared database.
 */
using Dapper;
using Gdat.Data;
using Gdat.Data.Repositories;
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// IQuarotroStore implementation backed by a GDAT file (Gytrash or GedgeMatch).
/// Reads three layers: GDAT Core (person), StandardTableContract (platform data),
/// Ext.DNA.* (chromosome segments).
/// </summary>
public sealed class GdatStore : IQuarotroStore, IAsyncDisposable
{
    /// <summary>
    /// This one database instance is shared by the query helper and every repository; the store
    /// disposes it only in DisposeAsync.
    /// </summary>
    private readonly GdatDatabase _db;
    private readonly QuarotroQueries _queries;
    private readonly ProfileRepository _profiles;
    private readonly AhnentafelRepository _ahnentafels;
    private readonly PersonDetailRepository _personDetail;

    /// <summary>
    /// Private, so an instance can only be made by OpenAsync, which opens the database before the
    /// helpers are built over it.
    /// </summary>
    private GdatStore(GdatDatabase db)
    {
        _db = db;
        _queries = new QuarotroQueries(db);
        _profiles = new ProfileRepository(db);
        _ahnentafels = new AhnentafelRepository(db);
        _personDetail = new PersonDetailRepository(db);
    }

    public static async Task<GdatStore> OpenAsync(string path, CancellationToken ct = default)
    {
        // The file is opened with OpenReadOnlyAsync, so every member of this store works on a
        // read-only connection.
        var db = await GdatDatabase.OpenReadOnlyAsync(path, cancellationToken: ct);
        return new GdatStore(db);
    }

    public string FilePath => _db.FilePath;
    /// <summary>
    /// A fixed label that does not come from the file's contents.
    /// </summary>
    public string Kind => "GDAT v3";

    public Task<PersonIndex> LoadPersonsAsync(CancellationToken ct = default)
        => PersonIndex.LoadAsync(_db, ct);

    /// <summary>
    /// Builds the dictionary in three passes: names and GUIDs from the given person index, then
    /// strings read straight from the database, then the file's own path and name.
    /// </summary>
    public async Task<NameDictionary> BuildNameDictionaryAsync(PersonIndex persons, CancellationToken ct = default)
    {
        var dict = new NameDictionary();

        // 1. Person-level names and identifiers
        foreach (var p in persons.All)
        {
            // Persons with no name add nothing here; a named person's Id is passed to AddFullName
            // along with the name.
            if (p.Name is not null)
            {
                dict.AddEntry(p.Name);
                dict.AddFullName(p.Name, p.Id);
            }
            if (p.PersonGuid is not null)
                dict.AddEntry(p.PersonGuid);
        }

        // 2. Raw DB scan for strings the person index doesn't capture:
        //    tester contact PII, match keys, surname lists, relative URLs, ahnentafel names
        var (contactRows, matchKeyRows, relativeUrls, ahnen) = await _db.ReadAsync(async conn =>
        {
            // The WHERE clause drops rows where all six columns are null, but a kept row can still
            // have null fields, and these are passed to AddEntry unchanged.
            var contact = (await conn.QueryAsync<(string? Contact, string? Email, string? Phone, string? WikiTreeId, string? FsId, string? Surnames)>(
                @"SELECT ContactName, ContactEmail, ContactPhone, WikiTreeId, FamilySearchId, SurnameList
                  FROM Person
                  WHERE ContactName IS NOT NULL OR ContactEmail IS NOT NULL OR ContactPhone IS NOT NULL
                     OR WikiTreeId IS NOT NULL OR FamilySearchId IS NOT NULL OR SurnameList IS NOT NULL")).ToList();

            var matchKeys = (await conn.QueryAsync<(string? Key, string? Name)>(
                "SELECT MatchKey, MatchName FROM MatchKeys")).ToList();

            var urls = (await conn.QueryAsync<string>(
                "SELECT TheURL FROM RelativeLinks WHERE TheURL IS NOT NULL")).ToList();

            // GROUP BY reduces repeated name and surname pairs to one row each, so a surname
            // shared by many ahnentafel rows is read once per distinct name.
            var ahnen = (await conn.QueryAsync<(string? Name, string? Surname)>(
                "SELECT Name, Surname FROM Ahnentafels GROUP BY Name, Surname")).ToList();

            // All four queries run inside one ReadAsync callback, and their lists come back
            // together as a tuple that is taken apart above.
            return (contact, matchKeys, urls, ahnen);
        }, ct);

        foreach (var (contact, email, phone, wikiTree, fs, surnames) in contactRows)
        {
            dict.AddEntry(contact);
            dict.AddEntry(email);
            dict.AddEntry(phone);
            dict.AddEntry(wikiTree);
            dict.AddEntry(fs);
            // The surname list is split on commas and semicolons, with entries trimmed and empty
            // ones dropped; for example "Smith; Jones,,Brown" gives Smith, Jones and Brown.
            if (surnames is not null)
                foreach (var s in surnames.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    dict.AddSurname(s);
        }

        foreach (var (key, name) in matchKeyRows)
        {
            dict.AddEntry(key);
            dict.AddEntry(name);
        }

        foreach (var url in relativeUrls)
            dict.AddEntry(url);

        // Both values of each distinct pair are passed on, and a null surname goes to AddSurname
        // as it stands.
        foreach (var (name, surname) in ahnen)
        {
            dict.AddEntry(name);
            dict.AddSurname(surname);
        }

        // 3. File paths
        dict.AddEntry(Path.GetFullPath(_db.FilePath));
        // Adds the bare file name as well as the absolute path from the line above.
        dict.AddEntry(Path.GetFileName(_db.FilePath));

        return dict;
    }

    public Task<IReadOnlyDictionary<int, string>> GetSourcesAsync(CancellationToken ct = default)
        => _db.ReadAsync<IReadOnlyDictionary<int, string>>(async conn =>
        {
            var rows = await conn.QueryAsync<(int Code, string Name)>(
                "SELECT SourceCode, SourceName FROM Sources");
            // Source codes can repeat in the table; only the first name seen for each code is
            // kept. For example, rows (3,"A") and (3,"B") give 3 → "A". There is no ORDER BY, so
            // which row comes first depends on the order the rows are returned.
            return rows.GroupBy(s => s.Code).ToDictionary(g => g.Key, g => g.First().Name);
        }, ct);

    public async Task<IReadOnlyList<ProfileInfo>> GetProfilesAsync(CancellationToken ct = default)
    {
        var profiles = await _profiles.GetAllAsync(ct);
        // The repository's RelativeId is passed in as the record's PersonId.
        return profiles.Select(p => new ProfileInfo(p.Id, p.Name, p.RelativeId)).ToList();
    }

    public async Task<DbSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        var s = await _profiles.GetSummaryAsync(ct);
        // The seven repository counts are copied across by position, in this order.
        return new DbSummary(s.ProfileCount, s.TesterCount, s.TreeAncestorCount,
            s.MatchListRowCount, s.SegmentMatchCount, s.IcwCount, s.AhnentafelRowCount);
    }

    /// <summary>
    /// All filter, sort and paging arguments are passed through unchanged; the list and the long
    /// value come straight from QuarotroQueries.
    /// </summary>
    public Task<(IReadOnlyList<MatchRow>, long)> GetMatchesAsync(
        long profileId, double minCm, double? maxCm, int? sourceCode, string? side,
        string? familyGroup, string sortBy, int offset, int limit,
        CancellationToken ct = default)
        => _queries.GetMatchesAsync(profileId, minCm, maxCm, sourceCode, side, familyGroup, sortBy, offset, limit, ct);

    public Task<IReadOnlyList<(long PersonId, string Name, MatchRow Match)>> GetMatchProfilesAsync(
        long personId, CancellationToken ct = default)
        => _queries.GetMatchProfilesAsync(personId, ct);

    public Task<(IReadOnlyList<IcwRow>, long)> GetIcwAsync(
        long personId, double minCm, int offset, int limit,
        CancellationToken ct = default)
        => _queries.GetIcwAsync(personId, minCm, offset, limit, ct);

    public Task<IReadOnlyList<IcwRow>> GetIcwPairAsync(long idA, long idB, CancellationToken ct = default)
        => _queries.GetIcwPairAsync(idA, idB, ct);

    public Task<(IReadOnlyList<SegmentRow>, long)> GetSegmentsAsync(
        long personId, int? chr, int offset, int limit,
        CancellationToken ct = default)
        => _queries.GetSegmentsAsync(personId, chr, offset, limit, ct);

    public Task<(IReadOnlyList<SegmentRow>, long)> GetChromosomeOverlapAsync(
        long profilePersonId, int chr, double start, double end, double minCm,
        int offset, int limit, CancellationToken ct = default)
        => _queries.GetChromosomeOverlapAsync(profilePersonId, chr, start, end, minCm, offset, limit, ct);

    public async Task<IReadOnlyList<AncestorEntry>> GetAncestorsAsync(long ownerPersonId, CancellationToken ct = default)
    {
        var entries = await _ahnentafels.GetForOwnerAsync(ownerPersonId, ct);
        // Each ahnentafel row is copied field for field into an AncestorEntry, in the order the
        // repository returns them.
        return entries.Select(e => new AncestorEntry(
            e.Seq, e.Surname, e.Name, e.Sex, e.BirthYear, e.BirthPlace,
            e.DeathYear, e.DeathPlace, e.GroupName)).ToList();
    }

    public Task<(IReadOnlyList<AncestorSearchRow>, long)> SearchAncestorsAsync(
        string? surname, string? place, long? birthYearFrom, long? birthYearTo,
        long? profileId, int offset, int limit, CancellationToken ct = default)
        => _queries.SearchAncestorsAsync(surname, place, birthYearFrom, birthYearTo, profileId, offset, limit, ct);

    public Task<IReadOnlyList<CommonAncestorRow>> GetCommonAncestorsAsync(
        long idA, long idB, CancellationToken ct = default)
        => _queries.GetCommonAncestorsAsync(idA, idB, ct);

    public Task<IReadOnlyList<HubRow>> GetHubsAsync(long profileId, int top, CancellationToken ct = default)
        => _queries.GetHubsAsync(profileId, top, ct);

    public Task<IReadOnlyList<HubMemberRow>> GetHubMembersAsync(long hubId, int limit, CancellationToken ct = default)
        => _queries.GetHubMembersAsync(hubId, limit, ct);

    public Task<IReadOnlyList<PersonCandidateRow>> FindPersonCandidatesAsync(
        string query, int limit, CancellationToken ct = default)
        => _queries.FindPersonCandidatesAsync(query, limit, ct);

    public Task<bool> HasNotesAsync(long personId, CancellationToken ct = default)
        => _queries.HasNotesAsync(personId, ct);

    public async Task<IReadOnlyList<NoteRow>> GetNotesAsync(long personId, CancellationToken ct = default)
    {
        var notes = await _personDetail.GetNotesAsync(personId, ct);
        // Only the created and updated dates and the text of each note are kept.
        return notes.Select(n => new NoteRow(n.DateCreated, n.DateUpdated, n.Text)).ToList();
    }

    /// <summary>
    /// The interface method's ancestor count is answered by the ahnentafel count query.
    /// </summary>
    public Task<long> CountAncestorEntriesAsync(long personId, CancellationToken ct = default)
        => _queries.CountAhnentafelEntriesAsync(personId, ct);

    public Task<long> CountHubMembershipsAsync(long personId, CancellationToken ct = default)
        => _queries.CountHubMembershipsAsync(personId, ct);

    /// <summary>
    /// Disposing the store disposes the database that the helpers and repositories share, so none
    /// of them should be used afterwards.
    /// </summary>
    public ValueTask DisposeAsync() => _db.DisposeAsync();
}

/// <summary>
/// Returned by GetProfilesAsync; PersonId is null when the repository's RelativeId is null.
/// </summary>
public sealed record ProfileInfo(long Id, string Name, long? PersonId);
