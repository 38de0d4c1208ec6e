/*
 * Runs the patcher once per test on a fresh copy and checks a single step through its log line and
 * the XML it leaves behind. Elements are found by item attribute through GameCopy. Placement is
 * checked with NextSibling, and membership with the container's ordered Pieces list. Coordinates
 * and sizes are compared as the literal texts written into the patched files.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace EQEmu_Patcher.Tests
{
    /// <summary>
    /// One run of the start on a copy of stubs/game, one test a step.
    /// </summary>
    [Collection("Console")]
    public class StepTests
    {
        [Fact]
        public void AAWindowRenamesTabsDropsExperiencePiecesAndAddsLogo()
        {
            using (GameCopy game = new GameCopy())
            {
                Assert.Contains("UI patch: AA window updated.", game.Run());
                XmlDocument doc = game.Load("EQUI_AAWindow.xml");

                // Each tab's new caption is read from its TabText child.
                Assert.Equal("Deity", GameCopy.Value(doc, "AAW_GeneralPage", "TabText"));
                Assert.Equal("Proficiency", GameCopy.Value(doc, "AAW_ArchetypePage", "TabText"));
                Assert.Equal("Abilities", GameCopy.Value(doc, "AAW_ClassPage", "TabText"));
                Assert.Equal("Misc", GameCopy.Value(doc, "AAW_SpecialPage", "TabText"));
                // Exact list equality shows the logo was appended after the subwindows piece and
                // that no other pieces remain.
                Assert.Equal(new List<string> { "AAW_Subwindows", "GON_AALogo" }, GameCopy.Pieces(doc, "AAWindow"));

                XmlElement logo = GameCopy.Item(doc, "GON_AALogo");
                // The logo element must sit directly before the screen whose Pieces list names it.
                Assert.Same(GameCopy.Item(doc, "AAWindow"), logo.NextSibling);
                Assert.Equal("GON_LogoAnim", logo.SelectSingleNode("Animation").InnerText);
            }
        }

        [Fact]
        public void CharacterCreationRelabelsDeityAndLinesUpCombos()
        {
            using (GameCopy game = new GameCopy())
            {
                Assert.Contains("UI patch: character-creation alignment label updated.", game.Run());
                XmlDocument doc = game.Load("EQUI_CharacterCreate.xml");

                // Value joins the texts in order, so this reads as text "Alignment:", Y 12 and
                // width 75.
                Assert.Equal("Alignment: 12 75", GameCopy.Value(doc, "CC_Deity_Label", "Text", "Location/Y", "Size/CX"));
                Assert.Equal("75", GameCopy.Value(doc, "CC_City_Label", "Size/CX"));
                // Both combos start at X 75, the width set on both labels, and share width 105.
                Assert.Equal("75 105", GameCopy.Value(doc, "CC_Deity_Combo", "Location/X", "Size/CX"));
                Assert.Equal("75 105", GameCopy.Value(doc, "CC_City_Combo", "Location/X", "Size/CX"));
            }
        }

        [Fact]
        public void SkillsWindowReplacesOldBlockResizesAndRenamesColumns()
        {
            using (GameCopy game = new GameCopy())
            {
                Assert.Contains("UI patch: Skills window updated.", game.Run());
                XmlDocument doc = game.Load("EQUI_SkillsWindow.xml");

                // The old block is gone while the unrelated hotkey button survives, so the removal
                // did not reach past that block.
                Assert.Null(GameCopy.Item(doc, "GONSL_OldLabel"));
                Assert.NotNull(GameCopy.Item(doc, "SKLW_MakeHotKeyButton"));
                Assert.Same(GameCopy.Item(doc, "SkillsWindow"), GameCopy.Item(doc, "GONSL_Heading").NextSibling);
                Assert.Equal(new List<string> { "SKLW_SkillList", "GONSL_Heading" }, GameCopy.Pieces(doc, "SkillsWindow"));
                // The values are Location/Y, Size/CX and Size/CY in that order.
                Assert.Equal("300 340 420", GameCopy.Value(doc, "SkillsWindow", "Location/Y", "Size/CX", "Size/CY"));

                XmlNodeList columns = GameCopy.Item(doc, "SKLW_SkillList").SelectNodes("Columns");
                // Columns are indexed in document order. The indexer returns the first child
                // element with that name.
                Assert.Equal("150 Skill Name", columns[0]["Width"].InnerText + " " + columns[0]["Heading"].InnerText);
                Assert.Equal("60 Value", columns[1]["Width"].InnerText + " " + columns[1]["Heading"].InnerText);
                Assert.Equal("60 Max", columns[2]["Width"].InnerText + " " + columns[2]["Heading"].InnerText);
            }
        }

        [Fact]
        public void InventoryRelaysOutStatsAndGaugesAndAddsBlock()
        {
            using (GameCopy game = new GameCopy())
            {
                Assert.Contains("UI patch: inventory layout updated.", game.Run());
                XmlDocument doc = game.Load("EQUI_Inventory.xml");

                // StartsWith pins only the opening of each tooltip, so the rest of the wording can
                // change.
                Assert.StartsWith("Increases maximum HP, melee", GameCopy.Value(doc, "IW_STR", "TooltipReference"));
                Assert.StartsWith("Reduces resistance", GameCopy.Value(doc, "IW_CHA", "TooltipReference"));
                Assert.StartsWith("Reduces resistance", GameCopy.Value(doc, "IWS_Charisma", "TooltipReference"));

                XmlNodeList pages = GameCopy.Item(doc, "IW_Subwindows").SelectNodes("Pages");
                // Only the stat page should remain in the subwindow's pages.
                Assert.Equal(1, pages.Count);
                Assert.Equal("Page:IW_StatPage", pages[0].InnerText);
                Assert.Null(GameCopy.Item(doc, "IW_Corruption"));
                Assert.Null(GameCopy.Item(doc, "IW_CorruptionNumber"));
                Assert.Null(GameCopy.Item(doc, "GON_OldLabel"));
                Assert.Equal(new List<string> { "IW_Subwindows", "GON_VitalsHeading" }, GameCopy.Pieces(doc, "IW_InvPage"));
                Assert.Same(GameCopy.Item(doc, "InventoryWindow"), GameCopy.Item(doc, "GON_VitalsHeading").NextSibling);

                // The endurance row is laid out left to right. The current value runs from 69 to
                // 92 (69 + 23), the divider from 92 to 98, and the max value starts at 98.
                Assert.Equal("Endurance 161 72", GameCopy.Value(doc, "IW_ENDR", "Text", "Location/Y", "Size/CX"));
                Assert.Equal("69 161 23", GameCopy.Value(doc, "IW_CurrentENDR", "Location/X", "Location/Y", "Size/CX"));
                Assert.Equal("92 161 6", GameCopy.Value(doc, "IW_ENDRDivider", "Location/X", "Location/Y", "Size/CX"));
                Assert.Equal("98 161 23", GameCopy.Value(doc, "IW_MaxENDR", "Location/X", "Location/Y", "Size/CX"));
                // Only a sample of shifted Y positions is checked, not every moved control.
                Assert.Equal("133", GameCopy.Value(doc, "IW_HP", "Location/Y"));
                Assert.Equal("147", GameCopy.Value(doc, "IW_MaxMANA", "Location/Y"));
                Assert.Equal("359", GameCopy.Value(doc, "IW_MaxWeight", "Location/Y"));
                Assert.Equal("354", GameCopy.Value(doc, "Inv_Seperator5", "Location/Y"));
                Assert.Equal("189", GameCopy.Value(doc, "IW_Money3", "Location/Y"));

                XmlElement exp = GameCopy.Item(doc, "IW_ExpGauge");
                // ChildNames lists child node names in order. The experience gauge gains a
                // LinesFill after Background and Fill, while the vitality gauges keep only Fill.
                Assert.Equal("true", exp["DrawLinesFill"].InnerText);
                Assert.Equal("Background Fill LinesFill", ChildNames(exp["GaugeDrawTemplate"]));
                Assert.Equal("Fill", ChildNames(GameCopy.Item(doc, "IW_VitalityGauge")["GaugeDrawTemplate"]));
                Assert.Equal("Fill", ChildNames(GameCopy.Item(doc, "IW_AAVitalityGauge")["GaugeDrawTemplate"]));
            }
        }

        [Fact]
        public void AnimationsGetLogoBeforeLockButtonAndLogoFileIsWritten()
        {
            using (GameCopy game = new GameCopy())
            {
                string log = game.Run();
                Assert.Contains("UI patch: logo animation updated.", log);
                Assert.Contains("UI patch: logo asset written.", log);
                XmlDocument doc = game.Load("EQUI_Animations.xml");

                XmlElement texture = GameCopy.Item(doc, "GON_Logo.tga");
                XmlElement animation = GameCopy.Item(doc, "GON_LogoAnim");
                // Texture, animation and A_LockBtn must be consecutive siblings.
                Assert.Same(animation, texture.NextSibling);
                Assert.Same(GameCopy.Item(doc, "A_LockBtn"), animation.NextSibling);
                Assert.Equal("GON_Logo.tga", animation.SelectSingleNode("Frames/Texture").InnerText);

                byte[] logo = File.ReadAllBytes(game.UiFile("GON_Logo.tga"));
                // 18 is the TGA header size, and 128 × 128 pixels at 4 bytes each add 65536, for
                // 65554 bytes in all.
                Assert.Equal(18 + 128 * 128 * 4, logo.Length);
                // The TGA header stores width at bytes 12–13 and height at 14–15, both
                // little-endian.
                Assert.Equal(128, logo[12] | logo[13] << 8);
                Assert.Equal(128, logo[14] | logo[15] << 8);
            }
        }

        [Fact]
        public void PlayerWindowGetsNameLabel()
        {
            using (GameCopy game = new GameCopy())
            {
                Assert.Contains("UI patch: player name label updated.", game.Run());
                XmlDocument doc = game.Load("EQUI_PlayerWindow.xml");

                XmlElement label = GameCopy.Item(doc, "GON_PlayerName");
                // The element name, not just the item attribute, must be Label.
                Assert.Equal("Label", label.Name);
                Assert.Same(GameCopy.Item(doc, "PlayerWindow"), label.NextSibling);
                Assert.Equal(new List<string> { "PW_HPGauge", "GON_PlayerName" }, GameCopy.Pieces(doc, "PlayerWindow"));
            }
        }

        [Fact]
        public void MapWindowAddsLayerButtonsInOrderAndShiftsControlsDown()
        {
            using (GameCopy game = new GameCopy())
            {
                Assert.Contains("UI patch: map window updated.", game.Run());
                XmlDocument doc = game.Load("EQUI_MapViewWnd.xml");

                XmlNode node = GameCopy.Item(doc, "MVW_Layer3Button");
                // Stepping through NextSibling requires buttons 4, 5 and 6 to follow button 3
                // directly with no other node between them. This holds because whitespace is not
                // kept when the file is loaded.
                foreach (string item in new string[] { "MVW_Layer4Button", "MVW_Layer5Button", "MVW_Layer6Button" })
                {
                    node = node.NextSibling;
                    Assert.Equal(item, ((XmlElement)node).GetAttribute("item"));
                }
                Assert.Equal(
                    new List<string> { "MVW_Layer3Button", "MVW_Layer4Button", "MVW_Layer5Button", "MVW_Layer6Button", "MVW_LabelsToggleButton", "MVW_ZFilterButton" },
                    GameCopy.Pieces(doc, "MVW_MapToolBar"));
                // Two sampled Y values show that controls below the new buttons were moved down.
                Assert.Equal("42", GameCopy.Value(doc, "MVW_LabelsToggleButton", "Location/Y"));
                Assert.Equal("96", GameCopy.Value(doc, "MVW_MaxZEditBox", "Location/Y"));
            }
        }

        /// <summary>
        /// Joins the names of all child nodes with spaces. A text or comment child would appear as
        /// #text or #comment.
        /// </summary>
        private static string ChildNames(XmlElement element)
        {
            List<string> names = new List<string>();
            foreach (XmlNode child in element.ChildNodes)
            {
                names.Add(child.Name);
            }
            return string.Join(" ", names);
        }
    }
}
