// Stand-in for Steam through Steamworks.NET: the achievements, stats and leaderboards of the one
// local player, kept as the program sets them. Requests are answered through SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamUserStats
    {
        private static readonly Dictionary<string, bool> achievements = new Dictionary<string, bool>();
        private static readonly Dictionary<string, int> stats = new Dictionary<string, int>();
        private static KeyValuePair<string, float>[] globalPercentages;
        private static readonly List<Leaderboard> leaderboards = new List<Leaderboard>();
        private static readonly Dictionary<ulong, LeaderboardEntry_t[]> downloads = new Dictionary<ulong, LeaderboardEntry_t[]>();

        private class Leaderboard
        {
            public string Name;
            public int? Score;
        }

        public static bool RequestCurrentStats()
        {
            SteamAPI.Post(new UserStatsReceived_t { m_nGameID = (ulong)new CGameID(SteamAPI.AppId), m_eResult = EResult.k_EResultOK });
            return true;
        }

        public static bool StoreStats()
        {
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            achievements[pchName] = true;
            return true;
        }

        public static bool ClearAchievement(string pchName)
        {
            achievements[pchName] = false;
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            return achievements.TryGetValue(pchName, out pbAchieved);
        }

        public static bool SetStat(string pchName, int nData)
        {
            stats[pchName] = nData;
            return true;
        }

        public static bool GetStat(string pchName, out int pData)
        {
            return stats.TryGetValue(pchName, out pData);
        }

        public static bool ResetAllStats(bool bAchievementsToo)
        {
            stats.Clear();
            if (bAchievementsToo)
            {
                foreach (var name in achievements.Keys.ToList())
                {
                    achievements[name] = false;
                }
            }
            return true;
        }

        /// <summary>With one player, each achievement is held by 100 or 0 percent; most held first.</summary>
        public static SteamAPICall_t RequestGlobalAchievementPercentages()
        {
            globalPercentages = achievements
                .Select(a => new KeyValuePair<string, float>(a.Key, a.Value ? 100f : 0f))
                .OrderByDescending(a => a.Value).ThenBy(a => a.Key, StringComparer.Ordinal).ToArray();
            return SteamAPI.Answer(SteamAPI.NewCall(), new GlobalAchievementPercentagesReady_t { m_nGameID = (ulong)new CGameID(SteamAPI.AppId), m_eResult = EResult.k_EResultOK });
        }

        public static int GetMostAchievedAchievementInfo(out string pchName, uint unNameBufLen, out float pflPercent, out bool pbAchieved)
        {
            return GetNextMostAchievedAchievementInfo(-1, out pchName, unNameBufLen, out pflPercent, out pbAchieved);
        }

        public static int GetNextMostAchievedAchievementInfo(int iIteratorPrevious, out string pchName, uint unNameBufLen, out float pflPercent, out bool pbAchieved)
        {
            var iterator = iIteratorPrevious + 1;
            if (globalPercentages == null || iterator < 0 || iterator >= globalPercentages.Length)
            {
                pchName = null;
                pflPercent = 0;
                pbAchieved = false;
                return -1;
            }
            pchName = globalPercentages[iterator].Key;
            pflPercent = globalPercentages[iterator].Value;
            achievements.TryGetValue(pchName, out pbAchieved);
            return iterator;
        }

        public static bool GetAchievementAchievedPercent(string pchName, out float pflPercent)
        {
            var found = globalPercentages?.FirstOrDefault(a => a.Key == pchName);
            pflPercent = found?.Value ?? 0;
            return found?.Key != null;
        }

        /// <summary>Finds the leaderboard of that name, making it if there is none.</summary>
        public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName)
        {
            var index = leaderboards.FindIndex(board => board.Name == pchLeaderboardName);
            if (index < 0)
            {
                leaderboards.Add(new Leaderboard { Name = pchLeaderboardName });
                index = leaderboards.Count - 1;
            }
            return SteamAPI.Answer(SteamAPI.NewCall(), new LeaderboardFindResult_t { m_hSteamLeaderboard = new SteamLeaderboard_t((ulong)index + 1) });
        }

        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
        {
            var board = leaderboards[(int)hSteamLeaderboard.m_SteamLeaderboard - 1];
            var previous = board.Score;
            var keepBest = eLeaderboardUploadScoreMethod == ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest;
            board.Score = keepBest && previous > nScore ? previous : nScore;
            return SteamAPI.Answer(SteamAPI.NewCall(), new LeaderboardScoreUploaded_t
            {
                m_bSuccess = 1,
                m_hSteamLeaderboard = hSteamLeaderboard,
                m_nScore = nScore,
                m_bScoreChanged = (byte)(board.Score != previous ? 1 : 0),
                // The local player is the board's only entry, so its rank is 1 once it has a score.
                m_nGlobalRankNew = 1,
                m_nGlobalRankPrevious = previous.HasValue ? 1 : 0,
            });
        }

        /// <summary>Global takes ranks rangeStart to rangeEnd, GlobalAroundUser ranks relative to the player's; Friends and Users take the player's entry.</summary>
        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd)
        {
            var board = leaderboards[(int)hSteamLeaderboard.m_SteamLeaderboard - 1];
            var entries = new List<LeaderboardEntry_t>();
            if (board.Score.HasValue)
            {
                entries.Add(new LeaderboardEntry_t { m_steamIDUser = SteamUser.GetSteamID(), m_nGlobalRank = 1, m_nScore = board.Score.Value });
            }
            var userRank = 1;
            if (eLeaderboardDataRequest == ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal)
            {
                entries.RemoveAll(entry => entry.m_nGlobalRank < nRangeStart || entry.m_nGlobalRank > nRangeEnd);
            }
            else if (eLeaderboardDataRequest == ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser)
            {
                entries.RemoveAll(entry => entry.m_nGlobalRank < userRank + nRangeStart || entry.m_nGlobalRank > userRank + nRangeEnd);
            }
            var call = SteamAPI.NewCall();
            downloads[call.m_SteamAPICall] = entries.ToArray();
            return SteamAPI.Answer(call, new LeaderboardScoresDownloaded_t
            {
                m_hSteamLeaderboard = hSteamLeaderboard,
                m_hSteamLeaderboardEntries = new SteamLeaderboardEntries_t(call.m_SteamAPICall),
                m_cEntryCount = entries.Count,
            });
        }

        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax)
        {
            pLeaderboardEntry = default;
            if (!downloads.TryGetValue(hSteamLeaderboardEntries.m_SteamLeaderboardEntries, out var entries) || index < 0 || index >= entries.Length)
            {
                return false;
            }
            pLeaderboardEntry = entries[index];
            return true;
        }
    }
}
