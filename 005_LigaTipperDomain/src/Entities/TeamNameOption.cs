/*
 * Init-only pair of an internal team name and its display name.
 */
namespace LigaTipper.Domain.Entities;

public sealed class TeamNameOption
{
    public string InternalName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
}
