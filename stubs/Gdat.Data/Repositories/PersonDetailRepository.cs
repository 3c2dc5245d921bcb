// Stand-in for the GDAT program's data library (Gdat.Data): a person's research notes.
using Dapper;

namespace Gdat.Data.Repositories;

public sealed record RelativeNote(string DateCreated, string DateUpdated, string Text);

public sealed class PersonDetailRepository(GdatDatabase db)
{
    public async Task<IReadOnlyList<RelativeNote>> GetNotesAsync(long relativeId, CancellationToken ct = default) =>
        (await db.ReadAsync(conn => conn.QueryAsync<RelativeNote>("""
            SELECT DateCreated, DateUpdated, Text FROM RelativeNotes
            WHERE RelativeId = @relativeId ORDER BY DateCreated
            """, new { relativeId }), ct)).ToList();
}
