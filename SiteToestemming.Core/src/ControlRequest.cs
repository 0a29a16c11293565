/*
 * Immutable record holding a command, with optional argument and value.
 */
namespace SiteToestemming.Core;

public sealed record ControlRequest(
    string RequestId,
    string Command,
    string? Argument = null,
    string? Value = null);
