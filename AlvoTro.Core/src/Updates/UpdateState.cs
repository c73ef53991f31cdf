namespace AlvoTro.Core.Updates;

/// <param name="Current">The <c>MAJOR.MINOR.PATCH</c> version today's launches use.</param>
/// <param name="Ready">The update pulled down and waiting to be applied, or <see langword="null"/>
/// when there is nothing pending.</param>
/// <param name="Held"><see langword="true"/> when the user has chosen to keep the current version
/// rather than take the pending update.</param>
public sealed record UpdateState(string Current, string? Ready, bool Held);
