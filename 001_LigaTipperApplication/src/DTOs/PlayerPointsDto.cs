/*
 * Carries one player's id, name and point total; the name defaults to empty.
 */
namespace LigaTipper.Application.DTOs;

public class PlayerPointsDto
{
    public int PlayerId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public int TotalPoints { get; set; }
}
