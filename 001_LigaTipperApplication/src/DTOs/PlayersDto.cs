/*
 * Declares an internal class that has no members of its own.
 */
namespace LigaTipper.Application.DTOs
{
    internal class PlayersDto
    {
    }
}
