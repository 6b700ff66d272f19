/*
 * Declares an internal PlayerService class that has no members.
 */
namespace LigaTipper.Application.Services
{
    internal class PlayerService
    {

    }
}
