/*
 * Holds input and output token counts as an immutable record of two 64-bit values, compared by
 * value.
 */
namespace QUAROTRO.Core.Ai;

public sealed record TokenUsage(long InputTokens, long OutputTokens);
