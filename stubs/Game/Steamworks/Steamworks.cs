// Stand-in for Steamworks: the Steam name is the one the launcher was started with.
namespace Steamworks
{
    public static class SteamClient
    {
        public static string Name { get; set; }
    }
}
