using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LogisticalApp.Tests
{
    /// <summary>steamFunctions, with Steam's answers delivered by the form's timer and read where the page gets them.</summary>
    public class SteamInteractionTests
    {
        /// <summary>
        /// Escape makes the parentheses and dots in a script match literally; matches do not
        /// overlap.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void PlayerIdAndName()
        {
            Window.Use(window =>
            {
                Assert.Matches("^[0-9]+$", window.Steam.GetPlayerID());
                Assert.NotEmpty(window.Steam.GetPlayerName());
            });
        }

        [Fact]
        public void InstalledChecksAnswerThePage()
        {
            Window.Use(window =>
            {
                // The answer is both returned and sent to the page as script, in exactly this
                // text.
                Assert.False(window.Steam.IsDLCInstalled(1234));
                Assert.False(window.Steam.IsAppInstalled(5678));

                Assert.Contains("var DLCID = 1234;var DLCInstalled = false;DLCInstalledResult(DLCID,DLCInstalled);", window.Console);
                Assert.Contains("var APPID = 5678;var APPInstalled = false;AppInstalledResult(APPID,APPInstalled);", window.Console);
            });
        }

        [Fact]
        public void OverlayAndScreenshotReachSteam()
        {
            var output = new StringWriter();
            var standardOutput = Console.Out;
            // Overlay and screenshot calls are looked for in console output; the real output is
            // restored even if the test throws.
            Console.SetOut(output);
            try
            {
                Window.Use(window =>
                {
                    window.Steam.ShowOverlay("achievements");
                    window.Steam.TriggerScreenshot();
                });
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
            Assert.Contains("achievements", output.ToString());
            Assert.Contains("screenshot", output.ToString());
        }

        [Fact]
        public void AchievementsAndStatsAreSetClearedAndReset()
        {
            // Fresh names keep this test apart from stats left by earlier runs.
            var achievement = "ACH_" + Guid.NewGuid().ToString("N");
            var stat = "STAT_" + Guid.NewGuid().ToString("N");
            Window.Use(window =>
            {
                window.Steam.SetAchievement(achievement);
                window.Steam.SetStatistic(stat, 7);
                Assert.True(window.Steam.GotAchievement(achievement));
                Assert.Equal(7, window.Steam.GetStatistic(stat));

                window.Steam.ClearAchievement(achievement);
                Assert.False(window.Steam.GotAchievement(achievement));

                window.Steam.SetAchievement(achievement);
                // Resetting with true clears achievements as well as stats, so the stat is back to
                // 0.
                Assert.True(window.Steam.ResetAllStats(true));
                Assert.False(window.Steam.GotAchievement(achievement));
                Assert.Equal(0, window.Steam.GetStatistic(stat));
            });
        }

        [Fact]
        public void GlobalAchievementPercentagesAreWalkedToTheEnd()
        {
            var held = "ACH_" + Guid.NewGuid().ToString("N");
            var notHeld = "ACH_" + Guid.NewGuid().ToString("N");
            Window.Use(window =>
            {
                window.Steam.SetAchievement(held);
                window.Steam.ClearAchievement(notHeld);
                // Global percentages are asked for only once the user's stats have arrived.
                Assert.True(window.Steam.RequestCurrentStats());
                window.Until("UserStatsReceived();");
                window.Steam.RequestGlobalAchievementPercentages();
                window.Until("UserAchievementPercentagesReceived();");

                var walked = new[] { window.Steam.GetMostAchievedAchievementInfo() }.ToList();
                // The walk is capped at 1000, so a walk that never ends fails instead of hanging.
                while (walked.Count < 1000 && walked.Last() != null)
                {
                    walked.Add(window.Steam.GetNextMostAchievedAchievementInfo());
                }

                // The walk ends with null; before it the iterators run 0, 1, 2... and percents
                // fall or stay level.
                Assert.Null(walked.Last());
                walked.RemoveAt(walked.Count - 1);
                Assert.Equal(Enumerable.Range(0, walked.Count), walked.Select(info => info.iterator));
                Assert.Equal(walked.OrderByDescending(info => info.percent).Select(info => info.name), walked.Select(info => info.name));
                Assert.Contains(walked, info => info.name == held && info.achieved);
                Assert.Contains(walked, info => info.name == notHeld && !info.achieved);
                // The held achievement reads 100 and the other 0.
                Assert.Equal(100f, window.Steam.GetAchievementAchievedPercent(held));
                Assert.Equal(0f, window.Steam.GetAchievementAchievedPercent(notHeld));
            });
        }

        [Fact]
        public void ScoresUploadedWhileTheBoardIsLookedUpAreAllSentThenDownloaded()
        {
            var board = "board_" + Guid.NewGuid().ToString("N");
            Window.Use(window =>
            {
                // Neither upload can run before the board's handle is known; the second comes while the lookup is in flight.
                Assert.False(window.Steam.SetLeaderboardScore(board, 10, true));
                Assert.False(window.Steam.SetLeaderboardScore(board, 5, true));
                // Both uploads are sent once the lookup finishes.
                Ui.Until(() => Count(window.Console, "LeaderboardUploadResult(leaderboardResult);") == 2);

                var uploads = Regex.Matches(window.Console, "var leaderboardResult = '(.*?)';").Cast<Match>().Select(match => JObject.Parse(match.Groups[1].Value)).ToArray();
                // Results come in upload order; the lower second score leaves the board as it was.
                Assert.Equal(new[] { 10, 5 }, uploads.Select(upload => (int)upload["m_nScore"]));
                Assert.Equal(new[] { 1, 0 }, uploads.Select(upload => (int)upload["m_bScoreChanged"]));

                Assert.True(window.Steam.DownloadLeaderboardEntries(board, "Global", 1, 10));
                window.Until("LeaderboardDownloadResult(");
                Assert.Contains($"var getLeaderboardResultName = '{board}';", window.Console);
                // Only the first download result in the console is read; this test makes one
                // download.
                var entries = JArray.Parse(Regex.Match(window.Console, "var getLeaderboardResult = '(.*?)';").Groups[1].Value);
                Assert.Equal(10, (int)entries.Single()["m_nScore"]);
                Assert.Equal(1, (int)entries.Single()["m_nGlobalRank"]);
            });
        }

        [Fact]
        public void CallsMadeWhileARequestIsInFlightRunInOrderWhenItCompletes()
        {
            Window.Use(window =>
            {
                // The request is in flight until UserStatsReceived, so the calls below are parked.
                Assert.True(window.Steam.RequestCurrentStats());
                // true: parked; a repeat of a parked call is dropped.
                Assert.True(window.Steam.IsDLCInstalled(11));
                Assert.True(window.Steam.IsAppInstalled(12));
                Assert.False(window.Steam.IsDLCInstalled(11));
                // Nothing reaches the page while the calls are parked.
                Assert.DoesNotContain("InstalledResult", window.Console);

                window.Until("AppInstalledResult(");

                var console = window.Console;
                // The repeated DLC call was dropped, so one answer only.
                Assert.Equal(1, Count(console, "DLCInstalledResult("));
                Assert.True(console.IndexOf("UserStatsReceived();") < console.IndexOf("DLCInstalledResult("));
                Assert.True(console.IndexOf("DLCInstalledResult(") < console.IndexOf("AppInstalledResult("));
            });
        }

        [Fact]
        public void FilesAreSentAndReadWithAndWithoutEncryption()
        {
            var plain = Guid.NewGuid() + ".txt";
            var secret = Guid.NewGuid() + ".sav";
            Window.Use(window =>
            {
                // The non-ASCII letter checks that text survives the round trip in UTF-8.
                Assert.True(window.Steam.SendFile(plain, "{\"level\": 3, \"name\": \"Zoë\"}", false));
                Assert.True(window.Steam.SendFile(secret, "{\"level\": 4, \"name\": \"Zoë\"}", true));

                Assert.Equal("{\"level\": 3, \"name\": \"Zoë\"}", window.Steam.GetFile(plain, false));
                // Read without decryption, the encrypted file does not hold the plain text.
                Assert.DoesNotContain("level", window.Steam.GetFile(secret, false));
                Assert.Equal("{\"level\": 4, \"name\": \"Zoë\"}", window.Steam.GetFile(secret, true));
                Assert.True(window.Steam.FileExists(plain));
                Assert.Contains(plain, JArray.Parse(window.Steam.GetFileList()).Values<string>());

                Assert.True(window.Steam.FileDelete(plain));
                Assert.True(window.Steam.FileDelete(secret));
                Assert.False(window.Steam.FileExists(plain));
                // A missing file gives an empty string.
                Assert.Equal("", window.Steam.GetFile(plain, false));
                Assert.DoesNotContain(plain, JArray.Parse(window.Steam.GetFileList()).Values<string>());
            });
        }

        [Fact]
        public void FilesAreWrittenAndReadAsynchronously()
        {
            var name = Guid.NewGuid() + ".sav";
            var second = Guid.NewGuid() + ".sav";
            Window.Use(window =>
            {
                Assert.True(window.Steam.SendFileAsync(name, "saved \"game\"\n", true));
                // Both parked while the first save is in flight.
                Assert.True(window.Steam.SendFileAsync(second, "one", true));
                Assert.True(window.Steam.SendFileAsync(second, "two", true));
                // One FileWrite(1) per save, parked ones included; "two" being read back shows the
                // parked saves ran in order.
                Ui.Until(() => Count(window.Console, "FileWrite(1);") == 3);
                Assert.Equal("two", window.Steam.GetFile(second, true));

                // A save that fails after it started does not hold up the read.
                Assert.False(window.Steam.SendFileAsync(second, null, false));
                Assert.True(window.Steam.GetFileAsync(name));
                window.Until("FileRead(fileread);");
                // The content reaches the page escaped as a string literal: quotes and newline
                // become \" and \n.
                Assert.Contains("var fileread = \"saved \\\"game\\\"\\n\"; FileRead(fileread);", window.Console);

                // A missing file cannot be read, so the call gives false.
                Assert.False(window.Steam.GetFileAsync("missing-" + name));
                // Stored files outlive the test, so they are deleted here.
                window.Steam.FileDelete(name);
                window.Steam.FileDelete(second);
            });
        }
    }
}
