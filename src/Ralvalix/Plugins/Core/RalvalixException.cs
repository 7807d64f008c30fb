namespace Ralvalix.Plugins.Core;

using System;

/// <summary>
/// A failure talking to Ralvalix or parsing its output.
/// </summary>
public class RalvalixException : Exception
{
    public RalvalixErrorKind Kind { get; }

    /// <summary>
    /// When a retry is expected to succeed, if known.
    /// </summary>
    public DateTimeOffset? RetryAfter { get; }

    /// <summary>
    /// The retry time is kept only for the caller to read; nothing in this type waits on it.
    /// </summary>
    public RalvalixException(RalvalixErrorKind kind, string message, DateTimeOffset? retryAfter = null) : base(message)
    {
        Kind = kind;
        RetryAfter = retryAfter;
    }
}

/// <summary>
/// An async search that was accepted but has not finished yet; it can be picked up later by its job id.
/// </summary>
public sealed class RalvalixJobPendingException : RalvalixException
{
    public string JobId { get; }

    /// <summary>
    /// Kind is always Other here, so callers tell a pending job apart by this type rather than by
    /// Kind.
    /// </summary>
    public RalvalixJobPendingException(string message, string jobId) : base(RalvalixErrorKind.Other, message) => JobId = jobId;
}
