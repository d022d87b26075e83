/*
 * Pairs a key path string with a policy outcome value.
 */
namespace BelroRix.Core.Extension;

public sealed record PolicyResult( string KeyPath, PolicyOutcome Outcome );
