/*
 * Holds the BepInEx plugin identifier, display name and version that RepoVersus passes to its
 * BepInPlugin attribute.
 */
namespace RepoVersus;

internal static partial class PluginInfo
{
    public const string PLUGIN_GUID     = "Dalnorex.RepoVersus";
    public const string PLUGIN_NAME     = "RepoVersus";
    public const string PLUGIN_VERSION  = "1.0.6";
}
