using System;

namespace AlvoTro.Core.Profiles;

/// <summary>
/// A panel in a profile: its unique identifier, the gauge it shows, and its settings.
/// </summary>
public sealed record ProfilePanel(Guid Id, string GaugeId, PanelSettings Settings);
