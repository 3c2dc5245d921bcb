namespace QUAROTRO.Core.Gdat;

/// <summary>
/// Person identity snapshot.
/// </summary>
public sealed record PersonIdentity(
	long Id,
	string PersonGuid,
	string Name,
	bool IsTreeAncestor,
	string Sex,
	int? BirthYear = null,
	int? DeathYear = null
);
