/*
 * Immutable records carried over the control channel: a ControlResponse pairs the request id with
 * a success flag and the payload its factory fills, and nests child status and Windows account
 * records.
 */
namespace SiteToestemming.Core;

public sealed record ControlResponse(
    string RequestId,
    bool Success,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    ProtectionSnapshot? Snapshot = null,
    IReadOnlyList<WindowsAccountInfo>? Accounts = null,
    ChildStatus? ChildStatus = null,
    WebsiteCheckResult? WebsiteCheck = null)
{
    /// <summary>
    /// Error fields stay null and only Snapshot may be set, so Accounts, ChildStatus and
    /// WebsiteCheck stay null.
    /// </summary>
    public static ControlResponse Ok(string requestId, ProtectionSnapshot? snapshot = null)
        => new(requestId, true, null, null, snapshot);

    /// <summary>
    /// Success is false and every payload field stays null, so callers should read only ErrorCode
    /// and ErrorMessage.
    /// </summary>
    public static ControlResponse Error(string requestId, string errorCode, string errorMessage)
        => new(requestId, false, errorCode, errorMessage);

    public static ControlResponse WithAccounts(string requestId, IReadOnlyList<WindowsAccountInfo> accounts)
        => new(requestId, true, null, null, null, accounts);

    /// <summary>
    /// None of the four factories sets WebsiteCheck; it is filled only through the constructor.
    /// </summary>
    public static ControlResponse WithChildStatus(string requestId, ChildStatus childStatus)
        => new(requestId, true, null, null, null, null, childStatus);
}

public sealed record ChildBlockedAttempt(
    string Key,
    string DisplayName,
    Category? Category,
    DateTimeOffset LastSeenAtUtc);

public sealed record ChildRequestStatus(
    string Key,
    string DisplayName,
    Category? Category,
    DateTimeOffset LastRequestedAtUtc,
    RequestStatus Status);

/// <summary>
/// RecentBlockedAttempts defaults to null when omitted, while Requests must always be supplied.
/// </summary>
public sealed record ChildStatus(
    bool IsConfiguredChild,
    string? Version,
    ChildBlockedAttempt? LastBlockedAttempt,
    IReadOnlyList<ChildRequestStatus> Requests,
    IReadOnlyList<ChildBlockedAttempt>? RecentBlockedAttempts = null);

public sealed record WindowsAccountInfo(
    string Sid,
    string UserName,
    bool HasProfile,
    bool IsHiveLoaded);
