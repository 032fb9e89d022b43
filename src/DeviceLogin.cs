/*
 * Immutable record grouping a login identifier, a URL and a code.
 */
namespace BoneMenuOrganizer;

internal sealed record DeviceLogin(string LoginId, string Url, string Code);
