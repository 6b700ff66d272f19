/*
 * Declares JackpotCalculator with no state or behaviour of its own.
 */
namespace LigaTipper.Domain.Services;

public class JackpotCalculator
{
}
