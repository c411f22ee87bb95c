/*
 * Immutable progress snapshot: a stage label with completed and total counts.
 */
namespace Port.Content;

public sealed record ContentProgress(string Stage, long Completed, long Total);
