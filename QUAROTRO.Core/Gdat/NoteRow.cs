namespace QUAROTRO.Core.Gdat;

/// <summary>
/// A person note row.
/// </summary>
public sealed record NoteRow(
	string Created,
	string Updated,
	string Text
);
