/*
 * Defines three route kinds, each pinned to an explicit integer value.
 */
namespace MineLia.System.WebModules;

public enum LicensingRouteKind
{
    Network = 0,
    Commerce = 1,
    Licensed = 2
}
