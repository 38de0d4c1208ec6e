/*
 * Checks that the patcher tolerates a second run and missing or damaged input. Each test patches a
 * fresh copy, sometimes after changing one UI file, and then inspects both the log and the files.
 * Log messages are matched as exact substrings, so rewording a message breaks these tests.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace EQEmu_Patcher.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, which matters because RunMain swaps
    /// the shared Console.Out.
    /// </summary>
    [Collection("Console")]
    public class RerunAndErrorTests
    {
        [Fact]
        public void SecondRunKeepsFirstBackupAndOneCopyOfEachAddition()
        {
            using (GameCopy game = new GameCopy())
            {
                // Read before any run, so the backup must hold the pre-patch text. A second run
                // must not overwrite it with the already patched file.
                string original = File.ReadAllText(game.UiFile("EQUI_AAWindow.xml"));
                game.Run();
                // Taken after the first run, so the second run must neither log a map update nor
                // change a single byte of the map file.
                string map = File.ReadAllText(game.UiFile("EQUI_MapViewWnd.xml"));
                string log = game.Run();

                Assert.Equal(original, File.ReadAllText(Path.Combine(game.Folder, "gon-backup", "EQUI_AAWindow.xml")));
                Assert.DoesNotContain("map window", log);
                Assert.Equal(map, File.ReadAllText(game.UiFile("EQUI_MapViewWnd.xml")));

                // These checks come after two runs, so they fail if any step appends its element
                // again.
                AssertAddedOnce(game.Load("EQUI_AAWindow.xml"), "AAWindow", "GON_AALogo");
                AssertAddedOnce(game.Load("EQUI_PlayerWindow.xml"), "PlayerWindow", "GON_PlayerName");
                AssertAddedOnce(game.Load("EQUI_SkillsWindow.xml"), "SkillsWindow", "GONSL_Heading");
                AssertAddedOnce(game.Load("EQUI_Inventory.xml"), "IW_InvPage", "GON_VitalsHeading");
                // The animation has no container Pieces list, so only the total count is checked.
                Assert.Equal(1, GameCopy.Count(game.Load("EQUI_Animations.xml"), "GON_LogoAnim"));
            }
        }

        [Fact]
        public void MissingFileIsSkippedWhileOthersArePatched()
        {
            using (GameCopy game = new GameCopy())
            {
                File.Delete(game.UiFile("EQUI_SkillsWindow.xml"));
                string log = game.Run();

                Assert.Contains("UI patch: EQUI_SkillsWindow.xml not found; skipped.", log);
                Assert.Contains("UI patch: inventory layout updated.", log);
                Assert.Contains("UI patch: map window updated.", log);
            }
        }

        [Fact]
        public void MalformedFileIsSkippedAndLeftUnchanged()
        {
            using (GameCopy game = new GameCopy())
            {
                // The elements are left unclosed, so the file cannot be parsed. The patcher must
                // log the skip, go on with the other steps, and leave the text as it was.
                File.WriteAllText(game.UiFile("EQUI_PlayerWindow.xml"), "<XML><Screen item=\"PlayerWindow\">");
                string log = game.Run();

                Assert.Contains("UI patch: player window skipped: ", log);
                Assert.Contains("UI patch: map window updated.", log);
                Assert.Equal("<XML><Screen item=\"PlayerWindow\">", File.ReadAllText(game.UiFile("EQUI_PlayerWindow.xml")));
            }
        }

        [Fact]
        public void MapWithoutLayer3ButtonIsLeftUnchanged()
        {
            using (GameCopy game = new GameCopy())
            {
                string path = game.UiFile("EQUI_MapViewWnd.xml");
                // Renaming the anchor button leaves the patcher nothing to insert after, so the
                // whole map step must be skipped and the file left untouched.
                string map = File.ReadAllText(path).Replace("MVW_Layer3Button", "MVW_LayerButton");
                File.WriteAllText(path, map);
                string log = game.Run();

                Assert.Contains("UI patch: map layer buttons not found; layout skipped.", log);
                Assert.Equal(map, File.ReadAllText(path));
            }
        }

        /// <summary>
        /// Requires exactly one element with that item anywhere in the document, and exactly one
        /// matching entry in the container's Pieces list.
        /// </summary>
        private static void AssertAddedOnce(XmlDocument doc, string container, string item)
        {
            Assert.Equal(1, GameCopy.Count(doc, item));
            Assert.Single(GameCopy.Pieces(doc, container), item);
        }
    }
}
