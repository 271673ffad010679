/*
 * Defines the immutable record for one work-state event in a session.
 */
namespace SolreTor.Core;

public record WorkEvent(
    string SessionId,
    long Seq,
    long StartMs,
    long EndMs,
    string State,
    string? NextState,
    string ClientTime);
