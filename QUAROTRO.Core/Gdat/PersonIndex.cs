/*
 * Builds an in-memory index of person identities keyed by numeric id, with a second,
 * case-insensitive lookup from global identifier to id. An index comes either from a given
 * sequence or from reading every row of the Person table through Dapper, where blank text becomes
 * null and years are narrowed to int. The constructor derives the guid map from the id map, so
 * both describe the same people.
 */
using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

/// <summary>In-memory IdPerson → <see cref="PersonIdentity"/> lookup, loaded once per ingest run.</summary>
public sealed class PersonIndex
{
    private readonly Dictionary<long, PersonIdentity> _byId;
    private readonly Dictionary<string, long> _byGuid = new(StringComparer.OrdinalIgnoreCase);

    private PersonIndex(Dictionary<long, PersonIdentity> byId)
    {
        _byId = byId;
        foreach (var p in byId.Values)
        {
            // When two people share a guid differing only by case, whichever is enumerated later
            // overwrites the earlier entry.
            if (p.PersonGuid is not null) _byGuid[p.PersonGuid] = p.Id;
        }
    }

    public static PersonIndex From(IEnumerable<PersonIdentity> identities)
        => new(identities.ToDictionary(p => p.Id));

    public static async Task<PersonIndex> LoadAsync(GdatDatabase db, CancellationToken ct = default)
    {
        var rows = await db.ReadAsync(conn => conn.QueryAsync<PersonRow>(
            "SELECT Id, PersonGuid, RelativeName, IsTreeAncestor, Sex, BirthYear, DeathYear\nFROM Person"), ct);
        var byId = new Dictionary<long, PersonIdentity>();
        foreach (var r in rows)
            byId[r.Id] = new PersonIdentity(
                r.Id,
                string.IsNullOrWhiteSpace(r.PersonGuid) ? null : r.PersonGuid,
                string.IsNullOrWhiteSpace(r.RelativeName) ? null : r.RelativeName.Trim(),
                r.IsTreeAncestor == 1,
                r.Sex,
                r.BirthYear.HasValue ? (int)r.BirthYear.Value : null,
                r.DeathYear.HasValue ? (int)r.DeathYear.Value : null);
        return new PersonIndex(byId);
    }

    /// <summary>
    /// An unknown id gives null rather than throwing.
    /// </summary>
    public PersonIdentity? Find(long personId) => _byId.GetValueOrDefault(personId);

    /// <summary>Looks up a person by their global identifier (case-insensitive).</summary>
    public PersonIdentity? FindByGuid(string personGuid)
        => _byGuid.TryGetValue(personGuid, out var id) ? _byId.GetValueOrDefault(id) : null;

    public IEnumerable<PersonIdentity> All => _byId.Values;
    public int Count => _byId.Count;

    private sealed record PersonRow(
        long Id,
        string? PersonGuid,
        string? RelativeName,
        long? IsTreeAncestor,
        string? Sex,
        long? BirthYear,
        long? DeathYear);
}
