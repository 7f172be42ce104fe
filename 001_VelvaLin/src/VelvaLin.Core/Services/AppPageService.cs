/*
 * Declares an empty sealed class, visible only within this assembly, with no members.
 */
namespace VelvaLin.Core.Services;

internal sealed class AppPageService
{
}
