namespace QUAROTRO.Core.Gdat;

/// <summary>
/// Ancestor entry for &quot;all my ancestors&quot; catch-up view.
/// </summary>
public sealed record AncestorEntry(
	long Seq,
	string Surname,
	string Name,
	string Sex,
	long? BirthYear,
	string BirthPlace,
	long? DeathYear,
	string DeathPlace,
	string GroupName
);
