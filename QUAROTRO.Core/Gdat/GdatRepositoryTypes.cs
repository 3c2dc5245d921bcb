// Purely JSON-serializable result records the MCP tools hand back to the LLM.
using System.ComponentModel;

namespace QUAROTRO.Core.Gdat;

/// <summary>One row of tree person names as returned in bulk by get_tree_persons. BirthYear carries the database NULL through as null rather than substituting a default.</summary>
[Description("One row of the tree person list returned in bulk by the get_tree_persons MCP tool.")]
public sealed record TreePersonRow(
    [property: Description("The person's display name.")] string Name,
    [property: Description("The three digit year as an integer, or null when unknown.")] long? BirthYear,
    [property: Description("How many tree branches this person appears on (0 means in the people list but not in the tree).")] long TreeCount);

/// <summary>One painted segment as returned in bulk by tool_get_segments. MatchSource, Cm and Snps carry NULL through as null.</summary>
[Description("One painted segment returned in bulk by the tool_get_segments MCP tool.")]
public sealed record SegmentRow(
    long RelativeId1,
    long RelativeId2,
    long? MatchSource,
    long Chr,
    double StartPoint,
    double EndPoint,
    double? Cm,
    long? Snps);

/// <summary>One row of an ancestor search result.</summary>
[Description("One ancestor print match row from the tool_get_ancestors tool, ordered by score descending.")]
public sealed record AncestorSearchRow(
    long OwnerRelativeId,
    long Seq,
    string Name,
    string Surname,
    string? Sex,
    long? BirthYear,
    string? BirthPlace,
    long? DeathYear,
    string? DeathPlace);

/// <summary>The row returned by tool_get_common_ancestors when a common ancestor exists: the ancestor and its generation depth from each of the two people. AncestorKey and AncestorName are optional and default to null.</summary>
[Description("The common ancestor the tool_get_common_ancestors tool returns when two people share a common ancestor.")]
public sealed record CommonAncestorRow(
    [property: Description("The person id of the merge place (common ancestor) print in both trees.")] long AncestorPersonId,
    [property: Description("The painter provider of the common person.")] string? Provider,
    [property: Description("Generations from person one to the common ancestor.")] long? GenerationA,
    [property: Description("Generations from person two to the common ancestor.")] long? GenerationB,
    [property: Description("One for the most recent common ancestor.")] long? IsMrca,
    [property: Description("Human relationship label traced from the common ancestor, e.g. third great-grandfather.")] string? RelationshipLabel,
    [property: Description("Stored cross-process PERSON PAINTER identity: \"{provider}:{provider_person_id}\" of the common person (production MRCA identity field; deliberately the provider PAINTER identity, NOT the ARCHIVE identity owning_relative_id + stable_person_id).")] string? AncestorKey = null,
    [property: Description("Common person display name resolved from the person detail ContentVersions document (FullName with BirthNamePrefix + BirthName fallback, else Name + Surname, else UrlProfileName).")] string? AncestorName = null);
