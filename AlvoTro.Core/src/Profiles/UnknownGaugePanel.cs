namespace AlvoTro.Core.Profiles;

/// <summary>A panel whose gauge is not in the known set.</summary>
public sealed record UnknownGaugePanel(string ProfileName, ProfilePanel Panel);
