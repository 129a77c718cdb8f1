// Stand-in for Jotunn, the modding library, which isn't served here: the network compatibility
// attribute and the settings tag the plugin names. With no network here they only carry values.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness versionStrictness)
        {
        }
    }
}

/// <summary>
/// Tag for a setting: IsAdminOnly lets only an admin change it on a server.
/// </summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
