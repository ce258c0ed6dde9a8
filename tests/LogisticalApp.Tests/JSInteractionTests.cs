using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LogisticalApp.Tests
{
    /// <summary>appInteraction, called from a worker thread as page script calls it.</summary>
    public class JSInteractionTests
    {
        private static void WithApp(Action<JSInteraction> test)
        {
            // The app gets the window's browser, Steam and form, as the program joins them.
            Window.Use(window => test(new JSInteraction(window.WebBrowser, window.Steam, window.Form)));
        }

        [Fact]
        public void FormDimensionsRoundTrip()
        {
            WithApp(app =>
            {
                // The arguments are width, height, top, left; the call is made off the UI thread,
                // as from the page.
                Assert.True(Ui.FromPage(() => app.SetFormDimensions(800, 600, 30, 40)));

                var dimensions = app.GetFormDimensions();
                Assert.Equal((800, 600, 30, 40), (dimensions.width, dimensions.height, dimensions.top, dimensions.left));
            });
        }

        [Fact]
        public void LogWritesInfoAndErrorAndDropsOtherTypes()
        {
            var marker = Guid.NewGuid();
            // Log is called with no browser, Steam or form, so it must use none of them.
            var app = new JSInteraction(null, null, null);

            app.Log("info", $"{marker} info");
            app.Log("error", $"{marker} error");
            app.Log("debug", $"{marker} debug");
            app.Log(null, $"{marker} none");

            // The log file is shared by all runs, so the marker picks out this test's lines.
            var log = Ui.Log();
            // The level is padded to five characters, hence the two spaces after INFO.
            Assert.Contains($"INFO  LogisticalGame - {marker} info", log);
            Assert.Contains($"ERROR LogisticalGame - {marker} error", log);
            Assert.DoesNotContain($"{marker} debug", log);
            Assert.DoesNotContain($"{marker} none", log);
        }

        [Fact]
        public void ResolutionIsListedAndChangedToAListedModeOnly()
        {
            WithApp(app =>
            {
                var modes = JArray.Parse(Ui.FromPage(app.GetResolutionList));
                Assert.NotEmpty(modes);
                Assert.All(modes, mode => Assert.True((int)mode["PelsWidth"] > 0 && (int)mode["PelsHeight"] > 0 && (short)mode["BitsPerPel"] > 0 && (int)mode["DisplayFrequency"] > 0));

                var current = JObject.Parse(Ui.FromPage(app.GetCurrentResolution));
                // This needs a listed mode with another width; First throws if the display lists
                // only one width.
                var other = modes.First(mode => (int)mode["PelsWidth"] != (int)current["dmPelsWidth"]);
                Assert.True(Ui.FromPage(() => app.ChangeResolution((int)other["PelsWidth"], (int)other["PelsHeight"])));
                current = JObject.Parse(Ui.FromPage(app.GetCurrentResolution));
                Assert.Equal(((int)other["PelsWidth"], (int)other["PelsHeight"], (short)other["BitsPerPel"]), ((int)current["dmPelsWidth"], (int)current["dmPelsHeight"], (short)current["dmBitsPerPel"]));

                // 333x222 is not a listed mode: the call gives false and the resolution stays as
                // it was.
                Assert.False(Ui.FromPage(() => app.ChangeResolution(333, 222)));
                Assert.Equal(current.ToString(), JObject.Parse(Ui.FromPage(app.GetCurrentResolution)).ToString());
            });
        }
    }
}
