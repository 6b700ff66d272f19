/*
 * Player record; Id and Name are nullable, while Color, full name, e-mail and password default to
 * empty strings rather than null.
 */
namespace LigaTipper.Domain.Entities;

public class Player
{
    public int? Id { get; set; }
    public string? Name { get; set; }
    public string Color { get; set; } = string.Empty;
    public string FirstAndLastName { get; set; } = string.Empty;
    public string EMail { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
