namespace SiteToestemming.Service;

/// <summary>
/// Who called the control pipe. IsAdministrator means an elevated token in Administrators;
/// IsAdministratorAccount means an administrator account whose token is not elevated, which may
/// look but not change.
/// </summary>
public sealed record ClientIdentity(string Sid, bool IsAdministrator, bool IsSystem, bool IsAdministratorAccount);
