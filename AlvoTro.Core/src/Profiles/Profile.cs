/*
 * Immutable value record grouping a profile's name, aircraft and read-only panel list.
 */
namespace AlvoTro.Core.Profiles;

public sealed record Profile(string Name, string Aircraft, IReadOnlyList<ProfilePanel> Panels);
