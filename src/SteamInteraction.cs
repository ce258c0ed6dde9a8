/*
 * Wraps Steamworks calls for a WinForms app whose front end runs in a browser control, and reports
 * most results by running JavaScript through Browser.ExecJS. Calls that finish later through Steam
 * are serialized by the shared static waiting flag. A request made while that flag is set is
 * parked, either as an Action in steamActionQueue under a string key or as a leaderboard name in
 * leaderboardQueue. Each completion handler ends by calling RequestNextAPI, which clears the flag
 * and starts one parked request. Handlers run only inside SteamAPI.RunCallbacks, which the timer
 * from StartCallbacks calls once a second, and the constructor must run first because it creates
 * the queues and the leaderboard cache that the static methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Steamworks;
using log4net;
using Newtonsoft.Json;
using System.Text;

namespace LogisticalApp
{
    /// <summary>
    /// Nearly all state is static, so every instance shares one waiting flag, one set of queues and
    /// one leaderboard cache. Constructing a second instance replaces the queues and the cache with
    /// empty ones and registers the Steam handlers again.
    /// </summary>
    public class SteamInteraction
    {
        private static readonly ILog log = LogManager.GetLogger("LogisticalApp");

        /// <summary>
        /// Steam results are delivered only when the timer ticks, so a completed call can reach its
        /// handler up to about a second late.
        /// </summary>
        private static readonly int callbackIntervalMS = 1000; //per second

        /// <summary>
        /// Filled in by Init from SteamUtils.GetAppID. The stats callbacks compare it with the game
        /// id they carry and skip the JavaScript notice when the two differ.
        /// </summary>
        private static CGameID m_GameID;
        /// <summary>
        /// Set by OnUserStatsReceived after a successful stats load for this game.
        /// iRequestGlobalAchievementPercentages sends nothing until it is true.
        /// </summary>
        public static bool userStatsReturned = false;

        /// <summary>
        /// Only SendFile uses this encoder. The async and read paths call Encoding.UTF8 or
        /// Encoding.ASCII directly.
        /// </summary>
        private UTF8Encoding _encoder;

        #region Leaderboards


        /// <summary>
        /// Holds the name of the leaderboard whose FindLeaderboard call is in flight. Because
        /// waiting allows one call at a time, a single field is enough for OnLeaderboardFindResult
        /// to know which name the returned handle belongs to.
        /// </summary>
        static string currentleaderboard;
        /// <summary>
        /// Maps a leaderboard name to its Steam handle. Entries are added by
        /// OnLeaderboardFindResult and never removed, so each board is looked up at most once per
        /// instance unless a second lookup was queued.
        /// </summary>
        private static Dictionary<string, SteamLeaderboard_t> leaderboardList;

        /// <summary>
        /// Each CallResult keeps one pending handle. Calling Set again replaces the handle, which
        /// is another reason requests are serialized through waiting.
        /// </summary>
        private static CallResult<LeaderboardFindResult_t> m_findResult;
        private static CallResult<LeaderboardScoreUploaded_t> m_uploadResult;
        private static CallResult<LeaderboardScoresDownloaded_t> m_downloadResult;

        /// <summary>
        /// Holds the entries handle and count from the most recent download only.
        /// OnLeaderboardDownloadResult overwrites them and reads them at once.
        /// </summary>
        private static SteamLeaderboardEntries_t steamLeaderboardEntries;
        private static int steamLeaderboardEntryCount;

        #endregion

        #region Steam API Callbacks

        /// <summary>
        /// A Callback fires for every UserStatsReceived event, not only for the calls this class
        /// makes, so its handler filters on m_GameID.
        /// </summary>
        protected static Callback<UserStatsReceived_t> m_UserStatsReceived;

        private static CallResult<GlobalAchievementPercentagesReady_t> m_OnAchievementPercentagesReceived;


        #endregion

        #region Remote Storage stuff

        /// <summary>
        /// These are bound in Init to instance methods, so their results go to the instance that
        /// ran Init most recently.
        /// </summary>
        private static CallResult<RemoteStorageFileWriteAsyncComplete_t> m_OnFileWriteComplete;
        private static CallResult<RemoteStorageFileReadAsyncComplete_t> m_OnFileReadComplete;
        #endregion

        #region API Request Queue

        /// <summary>
        /// Names of leaderboards waiting for a FindLeaderboard call. RequestNextAPI drains this
        /// queue before it runs any parked action, unless it was called with a just-found
        /// leaderboard name.
        /// </summary>
        private static Queue<string> leaderboardQueue;
        /// <summary>
        /// Each key groups parked calls. Keys used here are the DLC or app id strings,
        /// "StatRequest", "GlobalAchievementPercentages", "filesave" and leaderboard names. Several
        /// call sites use Add, which throws when the key already exists; the enclosing catch then
        /// logs the exception or returns false.
        /// </summary>
        private static Dictionary<string, Queue<Action>> steamActionQueue;
        /// <summary>
        /// True while a Steam call is outstanding. It is set by the method that starts the call and
        /// cleared only at the top of RequestNextAPI.
        /// </summary>
        private static bool waiting = false;

        #endregion

        /// <summary>
        /// Class constructor. Runs Steam initialization.
        /// </summary>
        public SteamInteraction(uint appID)
        {
            // Init only creates handlers and does not wait for results. No handler can fire before
            // SteamAPI.RunCallbacks runs, so the queues created on the next lines exist before any
            // handler needs them.
            Init(appID);
            _encoder = new UTF8Encoding();
            leaderboardQueue = new Queue<string>();
            steamActionQueue = new Dictionary<string, Queue<Action>>();

            leaderboardList = new Dictionary<string, SteamLeaderboard_t>();
        }

        /// <summary>
        /// Initiates Steam callbacks, and completes the initializing process.
        /// </summary>
        public void Init(uint appID)
        {
            try
            {
                // Returns true when the process was started outside Steam and Steam is relaunching
                // it through the client. This process then asks the WinForms application to exit.
                if (SteamAPI.RestartAppIfNecessary((AppId_t)appID))
                {
                    log.Info("Steam - Need to restart app");
                    Application.Exit();
                }

                // Init fails when, for example, no Steam client is running or the app id cannot be
                // resolved. The failure is logged and the application is asked to exit.
                if (!SteamAPI.Init())
                {
                    log.Error("Steam is not started");
                    Application.Exit();
                }
                log.Info("Steam loaded");
                // Read back from Steam instead of taken from the appID argument, so the value
                // matches the id in later callbacks.
                m_GameID = new CGameID(SteamUtils.GetAppID());
                // Registers the stats handler once. From then on, every stats event from Steam
                // reaches OnUserStatsReceived during RunCallbacks.
                m_UserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
                m_OnAchievementPercentagesReceived = CallResult<GlobalAchievementPercentagesReady_t>.Create(OnAchievementPercentagesReceived);

                m_OnFileReadComplete = CallResult<RemoteStorageFileReadAsyncComplete_t>.Create(OnFileReadComplete);
                m_OnFileWriteComplete = CallResult<RemoteStorageFileWriteAsyncComplete_t>.Create(OnFileWriteComplete);

                // Binds each CallResult to its handler here. Later code calls Set with a call
                // handle, and FetchLeaderboard and iSetLeaderboardScore pass the same handler
                // again.
                m_downloadResult = CallResult<LeaderboardScoresDownloaded_t>.Create(OnLeaderboardDownloadResult);
                m_findResult = CallResult<LeaderboardFindResult_t>.Create(OnLeaderboardFindResult);
                m_uploadResult = CallResult<LeaderboardScoreUploaded_t>.Create(OnLeaderboardUploadResult);
            }
            catch (Exception ex)
            {
                // Any exception during startup, such as a missing Steam native library, is logged
                // and swallowed. The constructor then goes on to create the queues.
                log.Error(nameof(SteamInteraction), ex);
            }
        }

        #region Steamworks Functions
        /// <summary>
        /// Returns Steam Player ID
        /// </summary>
        public string GetPlayerID()
        {
            // Returns the current user's numeric Steam ID as text.
            return SteamUser.GetSteamID().ToString();
        }
        /// <summary>
        /// Returns Steam Player Name
        /// </summary>
        public string GetPlayerName()
        {
            return SteamFriends.GetPersonaName();
        }


        /// <summary>
        /// Returns if a dlc is installed for the player
        /// </summary>
        public bool IsDLCInstalled(int GameID)
        {
            return iIsDLCInstalled(GameID);
        }
        /// <summary>
        /// Joins the shared queue even though BIsDlcInstalled answers at once, so the check never
        /// runs while another call is in flight. The answer reaches the page through
        /// DLCInstalledResult. The return value is true only when the check was parked, and false
        /// when it ran now, was already parked, or threw.
        /// </summary>
        public static bool iIsDLCInstalled(int GameID)
        {
            try
            {
                if (waiting)
                {
                    // The key includes the id, so different DLC ids are parked separately. For
                    // example, IsDLCInstalled(7) while busy parks "iIsDLCInstalled7", and a second
                    // call with 7 before it runs returns false and parks nothing.
                    string key = $"iIsDLCInstalled{GameID}";
                    if (steamActionQueue.ContainsKey(key))
                    {
                        return false;
                    }
                    Queue<Action> queue = new Queue<Action>();
                    Action newAction = () => { iIsDLCInstalled(GameID); };
                    queue.Enqueue(newAction);
                    steamActionQueue.Add(key, queue);
                    return true;
                }
                // Set even for this synchronous call, so that the RequestNextAPI call below
                // releases it in the same way a Steam callback would.
                waiting = true;
                // A negative GameID makes Convert.ToUInt32 throw OverflowException. The catch logs
                // it and the method returns false.
                uint uintGameID = Convert.ToUInt32(GameID);
                AppId_t appid = new AppId_t(uintGameID);
                bool installed = SteamApps.BIsDlcInstalled(appid);
                // The bool is lowered to "true" or "false" so the script receives JavaScript
                // literals, for example "var DLCID = 7;var DLCInstalled = true;".
                Browser.ExecJS($"var DLCID = {uintGameID};var DLCInstalled = {installed.ToString().ToLower()};DLCInstalledResult(DLCID,DLCInstalled);");
                // Clears waiting and starts the next parked request straight away, because no
                // Steam callback will arrive for this call.
                RequestNextAPI();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return false;
        }

        /// <summary>
        /// Returns if an app is installed for the player
        /// </summary>
        public bool IsAppInstalled(int GameID)
        {
            return iIsAppInstalled(GameID);
        }
        /// <summary>
        /// Works the same way as iIsDLCInstalled, but calls BIsAppInstalled and reports through
        /// AppInstalledResult. Its own key prefix keeps app checks and DLC checks with the same
        /// number apart.
        /// </summary>
        public static bool iIsAppInstalled(int GameID)
        {
            try
            {
                if (waiting)
                {
                    string key = $"iIsAppInstalled{GameID}";
                    if (steamActionQueue.ContainsKey(key))
                    {
                        return false;
                    }
                    Queue<Action> queue = new Queue<Action>();
                    Action newAction = () => { iIsAppInstalled(GameID); };
                    queue.Enqueue(newAction);
                    steamActionQueue.Add(key, queue);
                    return true;
                }
                waiting = true;
                uint uintGameID = Convert.ToUInt32(GameID);
                AppId_t appid = new AppId_t(uintGameID);
                bool installed = SteamApps.BIsAppInstalled(appid);
                Browser.ExecJS($"var APPID = {uintGameID};var APPInstalled = {installed.ToString().ToLower()};AppInstalledResult(APPID,APPInstalled);");
                RequestNextAPI();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return false;
        }

        /// <summary>
        /// Triggers a screen shot for upload to steam
        /// </summary>
        public void TriggerScreenshot()
        {
            // Asks the Steam client to take a screenshot. Capture and upload then happen in the
            // client, outside this class.
            SteamScreenshots.TriggerScreenshot();
        }

        /// <summary>
        /// Opens the Steam Overlay at a given screen
        /// </summary>
        public void ShowOverlay(string screen)
        {
            // The screen string is passed to Steam unchanged. This call needs no queue because it
            // starts no async result.
            SteamFriends.ActivateGameOverlay(screen);
        }

        /// <summary>
        /// Moves to the next Steamworks API, if there are any waiting. Otherwise notes that Steamworks is not waiting for anything.
        /// </summary>
        static void RequestNextAPI(string leaderboardReturned = null)
        {
            // Runs from every completion handler and from the synchronous checks. It starts at
            // most one new request per call, and the chain goes on when that request's own handler
            // calls back in here.
            try
            {
                // Cleared before anything starts, because FetchLeaderboard and the parked actions
                // check waiting and would otherwise park themselves again.
                waiting = false;

                //If there are pending leaderboard requests, run those.
                if (leaderboardQueue.Count > 0 && leaderboardReturned == null)
                {
                    // Pending leaderboard lookups go first, because parked leaderboard actions
                    // cannot run until their handle is cached.
                    currentleaderboard = leaderboardQueue.Dequeue();
                    FetchLeaderboard(currentleaderboard);
                    return;
                }

                //Otherwise, check for other function requests.
                if (steamActionQueue.Count > 0)
                {
                    string actionKey;
                    // With no leaderboard just returned, whichever key the dictionary enumerates
                    // first is served. That order does not follow when the requests were made.
                    if (leaderboardReturned == null)
                    {
                        actionKey = steamActionQueue.FirstOrDefault().Key;
                    }
                    else
                    {
                        // After a find result, the actions parked under that board's name run
                        // next, even if other lookups are still queued. Those lookups start on a
                        // later call that passes no name.
                        actionKey = leaderboardReturned;
                    }
                    // The indexer needs the key to exist. If no action was parked under a returned
                    // leaderboard name, it throws KeyNotFoundException, which the catch logs, and
                    // waiting stays cleared.
                    Queue<Action> queue = steamActionQueue[actionKey];
                    Action action = null;
                    if (queue.Count > 0)
                    {
                        //Run the function
                        action = queue.Dequeue();
                    }
                    // The key is removed once its queue is empty, so a later request with the same
                    // key makes a new queue. This comes before the action runs: an action that ends
                    // at once calls RequestNextAPI itself, which then moves on to the next key.
                    if (queue.Count == 0)
                    {
                        steamActionQueue.Remove(actionKey);
                    }
                    action?.Invoke();
                }
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }
        #endregion

        #region Achievements
        /// <summary>
        /// Sets a steam achievement for a user.
        /// </summary>
        public void SetAchievement(string achievementName)
        {
            try
            {
                // SetAchievement changes only the local copy. StoreStats then sends the change to
                // Steam.
                SteamUserStats.SetAchievement(achievementName);
                SteamUserStats.StoreStats();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }

        /// <summary>
        /// Clears a steam achievement for a user.
        /// </summary>
        public void ClearAchievement(string achievementName)
        {
            try
            {
                // No StoreStats call follows here, so the cleared state goes to Steam only when a
                // later StoreStats runs, such as the one in SetAchievement or SetStatistic.
                SteamUserStats.ClearAchievement(achievementName);
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }

        /// <summary>
        /// Returns true or false, if the player got an achievement.
        /// </summary>
        public bool GotAchievement(string achievementName)
        {
            try
            {
                // Steam's own return value is ignored. When the call fails, achieved keeps its
                // false default, so a failed read looks the same as a locked achievement.
                bool achieved = false;
                SteamUserStats.GetAchievement(achievementName, out achieved);
                return achieved;
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return false;
        }

        /// <summary>
        /// Stores Stat with Steam.
        /// </summary>
        public void SetStatistic(string statName, int statValue)
        {
            try
            {
                // SetStat returns false, for example, for an unknown stat name or before stats
                // have been received. The exception thrown here goes straight to the catch below,
                // so StoreStats is skipped and the failure is only logged.
                if (!SteamUserStats.SetStat(statName, statValue))
                {
                    throw new Exception("Failed to set statistic");
                }
                SteamUserStats.StoreStats();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }

        /// <summary>
        /// Fetches Stat from Steam.
        /// </summary>
        public int GetStatistic(string statName)
        {
            try
            {
                int result;
                // Reads the int form of the stat. A failed read throws into the catch below.
                if (!SteamUserStats.GetStat(statName, out result))
                {
                    throw new Exception("Failed to fetch statistic");
                }
                return result;
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            // Reached only after a logged failure, so a caller cannot tell a failed read from a
            // stored 0.
            return 0;
        }

        /// <summary>
        /// The result arrives later through OnUserStatsReceived. The return value only tells
        /// whether the request was started or parked.
        /// </summary>
        public bool RequestCurrentStats()
        {
            return iRequestCurrentStats();
        }

        /// <summary>
        /// Pulls the game stats from Steam.
        /// </summary>
        public static bool iRequestCurrentStats()
        {
            try
            {
                // Parks under the fixed key "StatRequest". A second request while one is parked
                // makes Add throw, which is logged, and the method returns false.
                if (waiting)
                {
                    Queue<Action> queue = new Queue<Action>();
                    Action newAction = () => { iRequestCurrentStats(); };
                    queue.Enqueue(newAction);
                    steamActionQueue.Add("StatRequest", queue);
                    return true;
                }
                waiting = true;
                // A true result leaves waiting set until OnUserStatsReceived calls RequestNextAPI.
                if (SteamUserStats.RequestCurrentStats())
                {
                    return true;
                }
                // A refused request (user not logged on) gets no callback, so the queue moves on here.
                RequestNextAPI();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return false;
        }

        /// <summary>
        /// Calls Steamworks to request a list of every achievement's global percentage recorded.
        /// </summary>
        public void RequestGlobalAchievementPercentages()
        {
            iRequestGlobalAchievementPercentages();
        }

        /// <summary>
        /// Calls Steamworks to request a list of every achievement's global percentage recorded.
        /// </summary>
        static void iRequestGlobalAchievementPercentages()
        {
            // Nothing is returned, so a caller cannot tell whether the request was sent, parked,
            // or dropped because the user's stats had not arrived.
            try
            {
                // Parks under a fixed key. A duplicate while one is parked makes Add throw, which
                // the catch logs.
                if (waiting)
                {
                    Queue<Action> queue = new Queue<Action>();
                    Action newAction = () => { iRequestGlobalAchievementPercentages(); };
                    queue.Enqueue(newAction);
                    steamActionQueue.Add("GlobalAchievementPercentages", queue);
                }
                else
                {
                    // When the stats have not arrived and nothing is in flight, the request is
                    // dropped without being parked. The caller must ask again after
                    // UserStatsReceived reaches the page.
                    if (userStatsReturned) //only requested once the user's stats have been received.
                    {
                        SteamAPICall_t handle = SteamUserStats.RequestGlobalAchievementPercentages();
                        m_OnAchievementPercentagesReceived.Set(handle);
                        // Set only after the handle is registered. If the
                        // RequestGlobalAchievementPercentages call throws first, waiting stays
                        // false.
                        waiting = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }

        /// <summary>
        /// Shape of the value returned by the most-achieved methods. Steam fills the fields after a
        /// global percentage request has completed.
        /// </summary>
        public class AchievedInfo
        {
            public int iterator { get; set; }
            public string name { get; set; }
            public float percent { get; set; }
            public bool achieved { get; set; }
        }

        /// <summary>
        /// The iterator of the entry that the last call to GetMostAchievedAchievementInfo or
        /// GetNextMostAchievedAchievementInfo returned.
        /// </summary>
        private int achievedIterator;

        /// <summary>
        /// Starts the walk through achievements sorted by global percentage, and records the
        /// iterator so GetNextMostAchievedAchievementInfo can continue from here. Returns null when
        /// Steam has no data, for example before the percentages have arrived.
        /// </summary>
        public AchievedInfo GetMostAchievedAchievementInfo()
        {
            try
            {
                //Start at iterator 0.
                string name;
                // Steam copies at most this many bytes of the achievement name, so longer names
                // are cut.
                uint nameBufferSize = 1000;
                float percent;
                bool achieved;
                int iterator = SteamUserStats.GetMostAchievedAchievementInfo(out name, nameBufferSize, out percent, out achieved);
                // Steam returns -1 when there is no entry. In that case achievedIterator keeps its
                // previous value.
                if (iterator == -1)
                {
                    log.Error("Failed to get MostAchieved");
                    return null;
                }
                achievedIterator = iterator;
                AchievedInfo achievedInfo = new AchievedInfo
                {
                    iterator = iterator,
                    name = name,
                    percent = percent,
                    achieved = achieved
                };
                return achievedInfo;
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return null;
        }
        /// <summary>
        /// Each call moves one step further down the list, using the iterator saved by the previous
        /// call. Calling this before GetMostAchievedAchievementInfo starts from iterator 0.
        /// </summary>
        public AchievedInfo GetNextMostAchievedAchievementInfo()
        {
            try
            {
                // Continues from the entry that the previous call returned.
                int previous = achievedIterator;
                string name;
                uint nameBufferSize = 1000;
                float percent;
                bool achieved;
                // Returns -1 past the last entry. The stored iterator is then left unchanged, so
                // repeated calls keep returning null.
                int iterator = SteamUserStats.GetNextMostAchievedAchievementInfo(previous, out name, nameBufferSize, out percent, out achieved);
                if (iterator == -1)
                {
                    log.Error("Failed to get next most Achieved");
                    return null;
                }
                achievedIterator = iterator;
                AchievedInfo achievedInfo = new AchievedInfo
                {
                    iterator = iterator,
                    name = name,
                    percent = percent,
                    achieved = achieved
                };
                return achievedInfo;
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return null;
        }

        /// <summary>
        /// The percentage comes from the global data loaded by RequestGlobalAchievementPercentages.
        /// Before that has arrived, the read fails and 0 is returned.
        /// </summary>
        public float GetAchievementAchievedPercent(string achievementName)
        {
            try
            {
                float percent;
                // On failure, 0.0 is returned and logged, which a caller cannot tell from an
                // achievement that nobody holds.
                if (!SteamUserStats.GetAchievementAchievedPercent(achievementName, out percent))
                {
                    log.Error("GetAchievement failed");
                    return 0.0f;
                }
                return percent;
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return 0.0f;
        }

        /// <summary>
        /// Resets this user's stats on Steam, and their achievements too when achievementsToo is
        /// true. The call is not queued and returns Steam's bool directly.
        /// </summary>
        public bool ResetAllStats(bool achievementsToo)
        {
            return SteamUserStats.ResetAllStats(achievementsToo);
        }
        #endregion

        #region callbacks
        /// <summary>
        /// Callback to acknowledge that a user's Statistics and Achievements have been received.
        /// </summary>
        static void OnUserStatsReceived(UserStatsReceived_t pCallback)
        {
            // Steam raises this for stats loaded by any source. The game id check keeps another
            // game's stats from setting userStatsReturned.
            try
            {
                if ((ulong)m_GameID == pCallback.m_nGameID)
                {
                    if (EResult.k_EResultOK == pCallback.m_eResult)
                    {
                        userStatsReturned = true;
                        //Run our javascript function to update the front-end with the achievements.
                        Browser.ExecJS("UserStatsReceived();");
                    }
                }
                // Called whatever the result, because a request from iRequestCurrentStats holds
                // waiting until this event arrives.
                RequestNextAPI();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }

        /// <summary>
        /// Called when a user's global achievement percentages are returned.
        /// </summary>
        static void OnAchievementPercentagesReceived(GlobalAchievementPercentagesReady_t pCallback, bool bIOFailure)
        {
            // Only a successful result for this game notifies the page. Failures still release the
            // queue below.
            try
            {
                if ((ulong)m_GameID == pCallback.m_nGameID)
                {
                    if (EResult.k_EResultOK == pCallback.m_eResult)
                    {
                        Browser.ExecJS("UserAchievementPercentagesReceived();");
                    }
                }
                RequestNextAPI();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }
        #endregion

        #region Leaderboards

        /// <summary>
        /// Checks if the leaderboard is available, or schedules it to be fetched in the API queue.
        /// </summary>
        static bool GetLeaderboard(string leaderboardname)
        {
            // Returns true only when the handle is already cached. Otherwise the lookup is started
            // or queued and false is returned, so callers must park their own work under the board
            // name.
            try
            {
                if (leaderboardList.ContainsKey(leaderboardname))
                {
                    return true;
                }

                // A lookup starts at once only when nothing is in flight and no other lookup is
                // queued. This keeps lookups in the order they were asked for.
                if (leaderboardQueue.Count > 0 || waiting)
                {
                    // Duplicates in the queue are skipped, but a name whose lookup is already in
                    // flight can still be queued once more.
                    if (!leaderboardQueue.Contains(leaderboardname))
                    {
                        leaderboardQueue.Enqueue(leaderboardname);
                    }
                }
                else
                {
                    FetchLeaderboard(leaderboardname);
                }
                return false;
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return false;
        }

        /// <summary>
        /// Fetches the Leaderboard from Steam.
        /// </summary>
        private static void FetchLeaderboard(string leaderboardName)
        {
            try
            {
                // Recorded before the call, because OnLeaderboardFindResult uses this field to
                // name the handle it receives.
                currentleaderboard = leaderboardName;
                SteamAPICall_t handle = SteamUserStats.FindLeaderboard(leaderboardName);
                m_findResult.Set(handle, OnLeaderboardFindResult);
                // Cleared again by RequestNextAPI when OnLeaderboardFindResult runs.
                waiting = true;
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }

        /// <summary>
        /// Callback for pulling a leaderboard. 
        /// </summary>
        private static void OnLeaderboardFindResult(LeaderboardFindResult_t pCallback, bool failure)
        {
            try
            {
                // A name looked up twice (a second lookup queued while the first was in flight) is
                // stored again, so that RequestNextAPI still runs the actions parked under it.
                leaderboardList[currentleaderboard] = pCallback.m_hSteamLeaderboard;

                // Passes the name so that the actions parked under it run next. Otherwise a queued
                // lookup would run first, and currentleaderboard would change before those actions
                // ran.
                RequestNextAPI(currentleaderboard);
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }

        /// <summary>
        /// Returns true only when the upload was sent now. False means the call was parked and will
        /// run later, or that it failed and was logged. The outcome reaches the page through
        /// LeaderboardUploadResult.
        /// </summary>
        public bool SetLeaderboardScore(string Leaderboard, int Score, bool KeepBestScore)
        {
            return iSetLeaderboardScore(Leaderboard, Score, KeepBestScore);
        }
        /// <summary>
        /// Sets the player's score on the specified leaderboard.
        /// </summary>
        static bool iSetLeaderboardScore(string Leaderboard, int Score, bool KeepBestScore)
        {
            try
            {
                // Parks itself when the handle is missing or another call is in flight. For
                // example, a first call for "Best" starts FindLeaderboard, parks the upload under
                // "Best", and returns false. When the handle arrives, RequestNextAPI("Best") runs
                // the parked upload, which now finds the handle and sends it.
                if (!leaderboardList.ContainsKey(Leaderboard) || waiting)
                {
                    // Called even when the handle is cached and only waiting caused the park. In
                    // that case it returns true at once and queues nothing.
                    GetLeaderboard(Leaderboard);
                    Action action = () => { iSetLeaderboardScore(Leaderboard, Score, KeepBestScore); };
                    // Uploads and downloads for one board share its queue and run in the order
                    // they were asked for.
                    if (steamActionQueue.ContainsKey(Leaderboard))
                    {
                        steamActionQueue[Leaderboard].Enqueue(action);
                    }
                    else
                    {
                        Queue<Action> queue = new Queue<Action>();
                        queue.Enqueue(action);
                        steamActionQueue.Add(Leaderboard, queue);
                    }
                    return false;
                }
                // KeepBest makes Steam ignore a score that is not better than the stored one.
                // ForceUpdate always replaces it.
                ELeaderboardUploadScoreMethod method = (KeepBestScore ? ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest : ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate);
                // No detail values are sent: the details array is null and its count is 0.
                SteamAPICall_t handle = SteamUserStats.UploadLeaderboardScore(leaderboardList[Leaderboard], method, Score, null, 0);
                m_uploadResult.Set(handle, OnLeaderboardUploadResult);
                waiting = true;
                return true;
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return false;
        }

        public bool DownloadLeaderboardEntries(string Leaderboard, string leaderboardType, int rangeStart, int rangeEnd)
        {
            return iDownloadLeaderboardEntries(Leaderboard, leaderboardType, rangeStart, rangeEnd);
        }

        static bool iDownloadLeaderboardEntries(string Leaderboard, string leaderboardType, int rangeStart, int rangeEnd)
        {
            try
            {
                // Uses the same parking rule as iSetLeaderboardScore, so a download asked for
                // before the handle exists runs after the lookup completes.
                if (!leaderboardList.ContainsKey(Leaderboard) || waiting)
                {
                    GetLeaderboard(Leaderboard);
                    Action action = () => { iDownloadLeaderboardEntries(Leaderboard, leaderboardType, rangeStart, rangeEnd); };
                    if (steamActionQueue.ContainsKey(Leaderboard))
                    {
                        steamActionQueue[Leaderboard].Enqueue(action);
                    }
                    else
                    {
                        Queue<Action> queue = new Queue<Action>();
                        queue.Enqueue(action);
                        steamActionQueue.Add(Leaderboard, queue);
                    }
                    return false;
                }

                // Any other string, including null, falls back to the Users request type.
                ELeaderboardDataRequest usetype = leaderboardType switch
                {
                    "Users" => ELeaderboardDataRequest.k_ELeaderboardDataRequestUsers,
                    "Friends" => ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends,
                    "Global" => ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal,
                    "GlobalAroundUser" => ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser,
                    _ => ELeaderboardDataRequest.k_ELeaderboardDataRequestUsers,
                };

                // rangeStart and rangeEnd are passed to Steam unchanged, and their meaning depends
                // on the request type Steam receives.
                SteamAPICall_t handle = SteamUserStats.DownloadLeaderboardEntries
                (
                    leaderboardList[Leaderboard],
                    usetype,
                    rangeStart,
                    rangeEnd
                );
                // Registered without a handler argument, so the handler bound in Init,
                // OnLeaderboardDownloadResult, receives the result.
                m_downloadResult.Set(handle);
                waiting = true;
                return true;
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
            return false;
        }

        /// <summary>
        /// Callback for when the player's score has been uploaded to steam.
        /// </summary>
        private static void OnLeaderboardUploadResult(LeaderboardScoreUploaded_t pCallback, bool failure)
        {
            try
            {
                // The whole result struct is serialized and placed inside single quotes as a
                // JavaScript string, which the page function receives as JSON text.
                string json = JsonConvert.SerializeObject(pCallback);
                Browser.ExecJS($"var leaderboardResult = '{json}'; LeaderboardUploadResult(leaderboardResult);");
                RequestNextAPI();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }

        }

        /// <summary>
        /// Callback for when the entries on a leaderboard has been returned to the client.
        /// </summary>
        private static void OnLeaderboardDownloadResult(LeaderboardScoresDownloaded_t pCallback, bool failure)
        {
            try
            {
                //Find the name off the dictionary key.
                string leaderboardName = leaderboardList.FirstOrDefault(x => x.Value == pCallback.m_hSteamLeaderboard).Key;
                // Saved to fields, then read back at once in the loop below. The next download
                // overwrites them.
                steamLeaderboardEntries = pCallback.m_hSteamLeaderboardEntries;
                steamLeaderboardEntryCount = pCallback.m_cEntryCount;

                List<LeaderboardEntry_t> leaderboardEntries = new List<LeaderboardEntry_t>();
                // Zero entries skip the loop, and the page receives an empty JSON array.
                for (int i = 0; i < steamLeaderboardEntryCount; i++)
                {
                    LeaderboardEntry_t entry;
                    // Reads each entry by index from the downloaded set. No detail values are
                    // requested, because the buffer is null and its size is 0.
                    SteamUserStats.GetDownloadedLeaderboardEntry
                    (
                        steamLeaderboardEntries,
                        i,
                        out entry,
                        null,
                        0
                    );
                    leaderboardEntries.Add(entry);
                }
                string json = JsonConvert.SerializeObject(leaderboardEntries);
                // If no cached handle matches, FirstOrDefault yields a null key, and the
                // interpolated name is then empty.
                Browser.ExecJS($"var getLeaderboardResult = '{json}'; var getLeaderboardResultName = '{leaderboardName}'; LeaderboardDownloadResult(getLeaderboardResultName, getLeaderboardResult);");
                RequestNextAPI();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }
        #endregion

        #region RemoteStorage

        /// <summary>
        /// Writes synchronously and returns Steam's result directly, without using the queue.
        /// </summary>
        public bool SendFile(string filename, string fileContents, bool encrypt)
        {
            if (encrypt)
            {
                // FileIn returns base64 text, so the bytes that are written are plain ASCII even
                // though the UTF8 encoder is used.
                fileContents = FileTransform.FileIn(fileContents);
            }
            // The stored file is the UTF-8 encoding of the given text. GetFile reads it back with
            // the same encoding when encrypt is false.
            var fileContentBytes = _encoder.GetBytes(fileContents);
            return SteamRemoteStorage.FileWrite(filename, fileContentBytes, fileContentBytes.Length);
        }

        public bool SendFileAsync(string filename, string fileContents, bool encrypt)
        {
            return iSendFileAsync(filename, fileContents, encrypt);
        }
        /// <summary>
        /// Returns true whether the write started or was parked. The outcome reaches the page later
        /// through FileWrite in OnFileWriteComplete.
        /// </summary>
        public static bool iSendFileAsync(string filename, string fileContents, bool encrypt)
        {
            try
            {
                if (waiting)
                {
                    // Saves and reads share the key "filesave"; saves parked under it run in order.
                    Action action = () => { iSendFileAsync(filename, fileContents, encrypt); };
                    if (steamActionQueue.ContainsKey("filesave"))
                    {
                        steamActionQueue["filesave"].Enqueue(action);
                        return true;
                    }
                    Queue<Action> queue = new Queue<Action>();
                    queue.Enqueue(action);
                    steamActionQueue.Add("filesave", queue);
                    return true;
                }
                // Set before the contents are transformed, so that any exception from here on
                // reaches the catch, which calls RequestNextAPI to clear the flag.
                waiting = true;

                if (encrypt)
                {
                    fileContents = FileTransform.FileIn(fileContents);
                }

                byte[] fileContentBytes = Encoding.UTF8.GetBytes(fileContents);

                // The byte count is passed as an unsigned length. The call returns a handle whose
                // result arrives later in OnFileWriteComplete.
                SteamAPICall_t handle = SteamRemoteStorage.FileWriteAsync(filename, fileContentBytes, Convert.ToUInt32(fileContentBytes.Length));
                m_OnFileWriteComplete.Set(handle);
                return true;
            }
            // A failure after waiting was set gets no callback, so the queue moves on here.
            catch { RequestNextAPI(); return false; }
        }


        /// <summary>
        /// Synchronous read that bypasses the queue. It returns an empty string for a missing file,
        /// or when the bytes cannot be decoded or transformed back.
        /// </summary>
        public string GetFile(string filename, bool encrypt)
        {
            if (!SteamRemoteStorage.FileExists(filename))
            {
                return "";
            }

            // The buffer is sized from Steam's stored size, so an empty file gives an empty array.
            Int32 fileSize = SteamRemoteStorage.GetFileSize(filename);

            byte[] fileContents = new byte[fileSize];
            SteamRemoteStorage.FileRead(filename, fileContents, fileSize);
            try
            {
                if (encrypt)
                {
                    // Stored transformed files are base64 text, so ASCII decoding gives back the
                    // exact string that FileOut expects.
                    return FileTransform.FileOut(Encoding.ASCII.GetString(fileContents));
                }
                else
                {
                    return Encoding.UTF8.GetString(fileContents);
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Asynchronously gets the file from steam.
        /// </summary>
        /// <param name="filename">Name of the file</param>
        public bool GetFileAsync(string filename)
        {
            return iGetFileAsync(filename);
        }
        /// <summary>
        /// Returns false without parking when the file does not exist, so the page gets no FileRead
        /// call in that case.
        /// </summary>
        public static bool iGetFileAsync(string filename)
        {
            try
            {
                if (!SteamRemoteStorage.FileExists(filename))
                {
                    return false;
                }

                // Uses the same "filesave" key as async saves. If that key already exists, Add
                // throws and the catch returns false without parking.
                if (waiting)
                {
                    Action action = () => { iGetFileAsync(filename); };
                    Queue<Action> queue = new Queue<Action>();
                    queue.Enqueue(action);
                    steamActionQueue.Add("filesave", queue);
                    return true;
                }
                waiting = true;

                // The whole file is read in one request, starting at offset 0.
                uint fileSize = Convert.ToUInt32(SteamRemoteStorage.GetFileSize(filename));

                SteamAPICall_t handle = SteamRemoteStorage.FileReadAsync(filename, 0, fileSize);
                m_OnFileReadComplete.Set(handle);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes a file on remote storage
        /// </summary>
        /// <param name="filename">Filename to delete</param>
        public bool FileDelete(string filename)
        {
            // Deletes synchronously and returns Steam's result. The queue is not used.
            return SteamRemoteStorage.FileDelete(filename);
        }

        /// <summary>
        /// Check if file exists in remote storage
        /// </summary>
        /// <param name="filename">Filename to check</param>
        public bool FileExists(string filename)
        {
            return SteamRemoteStorage.FileExists(filename);
        }

        /// <summary>
        /// Get filelist from remote storage
        /// </summary>
        public string GetFileList()
        {
            // Walks the files by index from 0 to the count minus one.
            var total = SteamRemoteStorage.GetFileCount();
            int fileSize;
            List<string> fileList = new List<string>();
            for (int i = 0; i < total; i++)
            {
                // Only the names are kept. Each file size is read into fileSize and overwritten on
                // the next pass.
                fileList.Add(SteamRemoteStorage.GetFileNameAndSize(i, out fileSize));
            }
            // Returns a JSON array of file names, which is "[]" when there are no files.
            return JsonConvert.SerializeObject(fileList);
        }

        /// <summary>
        /// The write counts as successful only if both the result code is OK and there was no IO
        /// failure. The page receives 1 for success and -2 otherwise.
        /// </summary>
        private void OnFileWriteComplete(RemoteStorageFileWriteAsyncComplete_t param, bool bIOFailure)
        {
            if (EResult.k_EResultOK == param.m_eResult && !bIOFailure)
            {
                Browser.ExecJS("FileWrite(1);");
            }
            else
            {
                Browser.ExecJS("FileWrite(-2);");
            }
            // Releases waiting for the write that iSendFileAsync started, and starts any parked
            // work.
            RequestNextAPI();
        }
        /// <summary>
        /// Reports to the page through FileRead: the file text on success, -1 when the read data
        /// cannot be collected, and -2 when the read itself failed.
        /// </summary>
        private void OnFileReadComplete(RemoteStorageFileReadAsyncComplete_t param, bool bIOFailure)
        {
            if (EResult.k_EResultOK == param.m_eResult && !bIOFailure)
            {
                // The buffer is sized to the number of bytes Steam reports as read.
                byte[] fileContents = new byte[param.m_cubRead];
                if (SteamRemoteStorage.FileReadAsyncComplete(param.m_hFileReadAsync, fileContents, param.m_cubRead))
                {
                    // Every file read here is decoded as ASCII and passed to FileOut, so this path
                    // expects files saved with encrypt set to true.
                    string returnFile = FileTransform.FileOut(Encoding.ASCII.GetString(fileContents));
                    // SerializeObject turns the text into a quoted JavaScript string literal with
                    // its special characters escaped.
                    Browser.ExecJS($"var fileread = {JsonConvert.SerializeObject(returnFile)}; FileRead(fileread);");
                }
                else
                {
                    Browser.ExecJS("FileRead(-1);");
                }
            }
            else
            {
                Browser.ExecJS("FileRead(-2);");
            }
            // Called on every branch, so the queue moves on after both success and failure.
            RequestNextAPI();
        }
        #endregion

        /// <summary>
        /// Closes steam before our app closes.
        /// </summary>
        public static void Shutdown()
        {
            // Stops the Steam API for this process. No Steamworks call or callback should run
            // after this.
            SteamAPI.Shutdown();
        }

        #region CallbackHandling
        /// <summary>
        /// Starts our SteamAPI callbacks running with a timer.
        /// </summary>
        public static void StartCallbacks()
        {
            // Each call adds another Tick handler, so calling this twice would run the callbacks
            // twice per tick.
            myTimer.Tick += new EventHandler(TimerEventProcessor);
            myTimer.Interval = callbackIntervalMS;
            myTimer.Start();
        }

        /// <summary>
        /// A static initializer runs before any static member is used, so the timer exists before
        /// StartCallbacks first uses it. Because it is a WinForms timer, Tick and every Steam
        /// handler run on the thread that pumps the form's messages.
        /// </summary>
        private static Timer myTimer = new Timer();
        /// <summary>
        /// Runs our Steam callbacks, in accordance to the timer.
        /// </summary>
        private static void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
        {
            try
            {
                // Delivers every Steam result that has completed since the last tick. All the
                // handlers in this class, and through them RequestNextAPI, run from inside this
                // call.
                SteamAPI.RunCallbacks();
            }
            catch (Exception ex)
            {
                log.Error(nameof(SteamInteraction), ex);
            }
        }

        #endregion
    }
}
