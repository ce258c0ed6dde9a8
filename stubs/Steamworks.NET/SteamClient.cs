// Stand-in for Steam through Steamworks.NET: the signed-in player, the app, its DLC, the overlay
// and screenshots. No Steam client runs here.
using System;

namespace Steamworks
{
    public static class SteamUser
    {
        /// <summary>The local stand-in player's ID (individual account 1 in the public universe).</summary>
        public static CSteamID GetSteamID()
        {
            return new CSteamID(76561197960265729);
        }
    }

    public static class SteamFriends
    {
        /// <summary>The local stand-in player is named after the login name.</summary>
        public static string GetPersonaName()
        {
            return Environment.UserName;
        }

        public static void ActivateGameOverlay(string pchDialog)
        {
            Console.WriteLine($"Steam overlay opened: {pchDialog}");
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            return SteamAPI.AppId;
        }
    }

    /// <summary>DLC and other apps are purchases, which the stand-in player has not made.</summary>
    public static class SteamApps
    {
        public static bool BIsDlcInstalled(AppId_t appID)
        {
            return false;
        }

        public static bool BIsAppInstalled(AppId_t appID)
        {
            return false;
        }
    }

    public static class SteamScreenshots
    {
        public static void TriggerScreenshot()
        {
            Console.WriteLine("Steam screenshot taken");
        }
    }
}
