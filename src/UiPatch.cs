/*
 * Rewrites XML layout files in the game's uifiles/default folder in place, then copies an embedded
 * logo texture into that folder. Apply calls each window patcher in a fixed order, and each
 * patcher works on its own file. A patcher loads its file with whitespace preserved and edits it
 * through shared helpers that find elements by their "item" attribute. Most patchers save only
 * when a helper reports a change: they first copy the original into the backup folder (once per
 * file name) and then write through a verified temporary file. Markup fragments embedded in the
 * assembly are imported ahead of a target window element and listed as Pieces entries so the
 * window shows them. An exception inside a patcher is logged and the next patcher still runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace EQEmu_Patcher
{
    /// <summary>
    /// Stateless patcher. Every value it needs comes in as a parameter, and every result goes to
    /// disk or to StatusLibrary.Log.
    /// </summary>
    public static class UiPatch
    {
        private const string DefaultUiFolder = "default";
        /// <summary>
        /// Created under the game directory, not under uifiles/default. Backups are stored flat by
        /// file name, so each patched file keeps exactly one backup copy.
        /// </summary>
        private const string BackupFolder = "gon-backup";

        /// <summary>
        /// A null or empty directory returns without logging. A missing uifiles/default folder is
        /// logged and nothing is touched.
        /// </summary>
        public static void Apply(string eqDirectory)
        {
            if (string.IsNullOrEmpty(eqDirectory))
                return;

            string uiDir = Path.Combine(eqDirectory, "uifiles", DefaultUiFolder);
            if (!Directory.Exists(uiDir))
            {
                StatusLibrary.Log("UI patch: uifiles/default not found; skipped.");
                return;
            }

            string backupDir = Path.Combine(eqDirectory, BackupFolder);
            // A failure here is only logged. Backup tries to create the folder again and logs its
            // own failure, and files are still saved without a backup.
            try { Directory.CreateDirectory(backupDir); } catch (Exception ex) { StatusLibrary.Log("UI patch: could not create backup folder: " + ex.Message); }

            // The patchers do not depend on each other, because each reads and writes a different
            // file. WriteLogoAsset runs last and supplies the GON_Logo.tga texture that the
            // animation entry added by PatchAnimations refers to.
            PatchAAWindow(uiDir, backupDir);
            PatchCharacterCreate(uiDir, backupDir);
            PatchSkillsWindow(uiDir, backupDir);
            PatchInventory(uiDir, backupDir);
            PatchAnimations(uiDir, backupDir);
            PatchPlayerWindow(uiDir, backupDir);
            PatchMapWindow(uiDir, backupDir);
            WriteLogoAsset(uiDir);
        }

        /// <summary>
        /// Renames the four AA tabs, removes the experience and point counters from the AA window
        /// layout, and adds the logo controls from the embedded AA fragment. Any exception,
        /// including a missing fragment resource, abandons the whole file, so the tab renames are
        /// not saved either.
        /// </summary>
        private static void PatchAAWindow(string uiDir, string backupDir)
        {
            string path = Path.Combine(uiDir, "EQUI_AAWindow.xml");
            if (!File.Exists(path))
            {
                StatusLibrary.Log("UI patch: EQUI_AAWindow.xml not found; skipped.");
                return;
            }

            try
            {
                XmlDocument doc = LoadXml(path);
                bool changed = false;
                // SetPageTabText returns false when the page or its TabText child is absent, so a
                // missing tab leaves the others to be renamed.
                changed |= SetPageTabText(doc, "AAW_GeneralPage", "Deity");
                changed |= SetPageTabText(doc, "AAW_ArchetypePage", "Proficiency");
                changed |= SetPageTabText(doc, "AAW_ClassPage", "Abilities");
                changed |= SetPageTabText(doc, "AAW_SpecialPage", "Misc");

                XmlElement window = FindByItem(doc, "AAWindow");
                if (window != null)
                {
                    // Only the window's Pieces references are removed, which takes the controls
                    // out of the layout. Their definition elements stay in the document.
                    changed |= RemovePieces(window, "AAW_PercentLabel");
                    changed |= RemovePieces(window, "AAW_PercentCount");
                    changed |= RemovePieces(window, "AAW_LessExpButton");
                    changed |= RemovePieces(window, "AAW_MoreExpButton");
                    changed |= RemovePieces(window, "AAW_ExpGauge");
                    changed |= RemovePieces(window, "AAW_AssignedLabel");
                    changed |= RemovePieces(window, "AAW_AssignedCount");
                    changed |= RemovePieces(window, "AAW_TotalLabel");
                    changed |= RemovePieces(window, "AAW_TotalCount");

                    // Removes any logo definition and reference left by an earlier run, so running
                    // the patch again does not add a second logo. RemoveByItem removes only the
                    // first element with that item.
                    changed |= RemoveByItem(doc, "GON_AALogo");
                    changed |= RemovePieces(window, "GON_AALogo");

                    XmlDocument fragment = LoadEmbeddedXml("gon_aa_fragment.xml");
                    XmlElement fragmentRoot = fragment.DocumentElement;
                    if (fragmentRoot == null)
                        throw new InvalidOperationException("AA logo fragment has no root element.");

                    bool inserted = false;
                    foreach (XmlNode node in fragmentRoot.ChildNodes)
                    {
                        XmlElement importedElement = node as XmlElement;
                        if (importedElement == null)
                            continue;

                        XmlNode imported = doc.ImportNode(importedElement, true);
                        // InsertBefore requires window to be a direct child of the root element.
                        // Otherwise it throws, and the catch below turns that into a logged skip.
                        doc.DocumentElement.InsertBefore(imported, window);
                        inserted = true;
                        changed = true;
                    }
                    // A single Pieces entry named GON_AALogo is appended, however many elements
                    // the fragment held. The item names of the imported elements are not read
                    // here.
                    if (inserted)
                    {
                        XmlElement pieces = doc.CreateElement("Pieces");
                        pieces.InnerText = "GON_AALogo";
                        window.AppendChild(pieces);
                        changed = true;
                    }
                }
                else
                {
                    StatusLibrary.Log("UI patch: AA window screen not found; layout skipped.");
                }

                if (changed)
                {
                    Backup(path, backupDir);
                    SaveXml(doc, path);
                    StatusLibrary.Log("UI patch: AA window updated.");
                }
            }
            catch (Exception ex)
            {
                StatusLibrary.Log("UI patch: AA window skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Relabels the deity selector as "Alignment:" and resizes the deity and city rows so they
        /// share one layout. A control that is not found, or a path step that is missing, is
        /// skipped silently by SetElementChildValue.
        /// </summary>
        private static void PatchCharacterCreate(string uiDir, string backupDir)
        {
            string path = Path.Combine(uiDir, "EQUI_CharacterCreate.xml");
            if (!File.Exists(path))
            {
                StatusLibrary.Log("UI patch: EQUI_CharacterCreate.xml not found; skipped.");
                return;
            }

            try
            {
                XmlDocument doc = LoadXml(path);
                bool changed = false;
                // Labels are 75 wide and combos start at X 75 with width 105. Each combo therefore
                // sits right after its label, and the row spans 75 + 105 = 180.
                changed |= SetElementChildValue(doc, "CC_Deity_Label", "Text", "Alignment:");
                changed |= SetElementChildValue(doc, "CC_Deity_Label", "Size/CX", "75");
                changed |= SetElementChildValue(doc, "CC_Deity_Label", "Location/Y", "12");

                changed |= SetElementChildValue(doc, "CC_Deity_Combo", "Location/X", "75");
                changed |= SetElementChildValue(doc, "CC_Deity_Combo", "Size/CX", "105");

                changed |= SetElementChildValue(doc, "CC_City_Label", "Size/CX", "75");
                changed |= SetElementChildValue(doc, "CC_City_Combo", "Location/X", "75");
                changed |= SetElementChildValue(doc, "CC_City_Combo", "Size/CX", "105");

                if (changed)
                {
                    Backup(path, backupDir);
                    SaveXml(doc, path);
                    StatusLibrary.Log("UI patch: character-creation alignment label updated.");
                }
            }
            catch (Exception ex)
            {
                StatusLibrary.Log("UI patch: character creation skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces all GONSL_ skill-window controls with a fresh copy from the embedded skills
        /// fragment, and resizes the window and its three list columns. The window must be found by
        /// item, and its markup must be a direct child of the root element for the insertions to
        /// succeed.
        /// </summary>
        private static void PatchSkillsWindow(string uiDir, string backupDir)
        {
            string path = Path.Combine(uiDir, "EQUI_SkillsWindow.xml");
            if (!File.Exists(path))
            {
                StatusLibrary.Log("UI patch: EQUI_SkillsWindow.xml not found; skipped.");
                return;
            }

            try
            {
                XmlDocument doc = LoadXml(path);
                XmlElement root = doc.DocumentElement;
                XmlElement window = FindByItem(doc, "SkillsWindow");
                if (root == null || window == null)
                {
                    StatusLibrary.Log("UI patch: SkillsWindow screen not found; skipped.");
                    return;
                }

                // Normalize old GON-only nodes, then insert one fresh skill-window
                // block from the embedded gon_skills_fragment.xml source.
                bool changed = false;
                // Matching nodes are collected first and removed afterwards, because removing them
                // while enumerating the live ChildNodes list would skip nodes. Only direct
                // children of the root element are checked.
                List<XmlNode> oldNodes = new List<XmlNode>();
                foreach (XmlNode node in root.ChildNodes)
                {
                    XmlElement el = node as XmlElement;
                    if (el != null && IsGonslItem(el.GetAttribute("item")))
                        oldNodes.Add(node);
                }
                foreach (XmlNode node in oldNodes)
                {
                    root.RemoveChild(node);
                    changed = true;
                }

                // The stock SKLW_MakeHotKeyButton entry is dropped together with the old GONSL_
                // entries, so the hotkey button leaves the window layout on every run.
                List<XmlNode> oldPieces = new List<XmlNode>();
                foreach (XmlNode child in window.ChildNodes)
                {
                    XmlElement el = child as XmlElement;
                    if (el != null && el.LocalName == "Pieces")
                    {
                        string text = el.InnerText == null ? "" : el.InnerText.Trim();
                        if (IsGonslItem(text) || text == "SKLW_MakeHotKeyButton")
                            oldPieces.Add(child);
                    }
                }
                foreach (XmlNode child in oldPieces)
                {
                    window.RemoveChild(child);
                    changed = true;
                }

                // The fragment loads the same way as in LoadEmbeddedXml. LoadFragment throws when
                // the resource is missing, and the catch below reports it as a skipped window.
                XmlDocument fragment = new XmlDocument();
                fragment.PreserveWhitespace = true;
                fragment.LoadXml(LoadFragment());
                XmlElement fragmentRoot = fragment.DocumentElement;
                if (fragmentRoot == null)
                    throw new InvalidOperationException("GONSL fragment has no root element.");

                List<string> pieceNames = new List<string>();
                foreach (XmlNode node in fragmentRoot.ChildNodes)
                {
                    XmlElement importedElement = node as XmlElement;
                    if (importedElement == null)
                        continue;

                    XmlNode imported = doc.ImportNode(importedElement, true);
                    root.InsertBefore(imported, window);
                    // GetAttribute returns an empty string when there is no item attribute, so
                    // elements without a name are imported but get no Pieces entry.
                    string pieceName = importedElement.GetAttribute("item");
                    if (!string.IsNullOrEmpty(pieceName))
                        pieceNames.Add(pieceName);
                    // Any imported element sets changed. Because old copies are always removed and
                    // re-added, the file is saved on every run whenever the fragment contains
                    // elements.
                    changed = true;
                }

                foreach (string pieceName in pieceNames)
                {
                    XmlElement piece = doc.CreateElement("Pieces");
                    piece.InnerText = pieceName;
                    window.AppendChild(piece);
                    changed = true;
                }

                // These paths must already exist under the window. SetElementChildValue never
                // creates missing Location or Size children.
                changed |= SetElementChildValue(window, "Location/Y", "300");
                changed |= SetElementChildValue(window, "Size/CX", "340");
                changed |= SetElementChildValue(window, "Size/CY", "420");

                XmlElement list = FindByItem(doc, "SKLW_SkillList");
                if (list != null)
                {
                    List<XmlElement> columns = new List<XmlElement>();
                    foreach (XmlNode child in list.ChildNodes)
                    {
                        XmlElement el = child as XmlElement;
                        if (el != null && el.LocalName == "Columns")
                            columns.Add(el);
                    }
                    // Fewer than three Columns children leaves every column as it was. The widths
                    // 150 + 60 + 60 = 270 fit inside the 340-wide window set above.
                    if (columns.Count >= 3)
                    {
                        changed |= SetElementChildValue(columns[0], "Width", "150");
                        changed |= SetElementChildValue(columns[0], "Heading", "Skill Name");
                        changed |= SetElementChildValue(columns[1], "Width", "60");
                        changed |= SetElementChildValue(columns[1], "Heading", "Value");
                        changed |= SetElementChildValue(columns[2], "Width", "60");
                        changed |= SetElementChildValue(columns[2], "Heading", "Max");
                    }
                }

                if (changed)
                {
                    Backup(path, backupDir);
                    SaveXml(doc, path);
                    StatusLibrary.Log("UI patch: Skills window updated.");
                }
            }
            catch (Exception ex)
            {
                StatusLibrary.Log("UI patch: Skills window skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the inventory page. It removes earlier GON_ controls, rewrites stat tooltips,
        /// drops two subwindow tabs and the corruption readout, lays out the vital and weight rows,
        /// trims gauge lines, and then imports the inventory fragment onto the page. Page, window
        /// and root must all be found, or the file is left alone.
        /// </summary>
        private static void PatchInventory(string uiDir, string backupDir)
        {
            string path = Path.Combine(uiDir, "EQUI_Inventory.xml");
            if (!File.Exists(path))
            {
                StatusLibrary.Log("UI patch: EQUI_Inventory.xml not found; skipped.");
                return;
            }

            try
            {
                XmlDocument doc = LoadXml(path);
                XmlElement root = doc.DocumentElement;
                XmlElement page = FindByItem(doc, "IW_InvPage");
                XmlElement window = FindByItem(doc, "InventoryWindow");
                if (root == null || page == null || window == null)
                {
                    StatusLibrary.Log("UI patch: inventory page not found; skipped.");
                    return;
                }

                bool changed = false;
                // Clearing GON_ definitions and page references first lets the fragment below be
                // imported fresh, without duplicates from an earlier run.
                changed |= RemoveGonControls(root, page);
                changed |= PatchStatTooltips(doc);

                // Hide the redundant stat subwindow tabs.
                changed |= RemoveTabPage(doc, "IW_EIPage");
                changed |= RemoveTabPage(doc, "IW_AltCharProgPage");

                // Corruption controls are removed in both places: the definition anywhere in the
                // document, and the reference from the page's Pieces list.
                changed |= RemoveByItem(doc, "IW_Corruption");
                changed |= RemovePieces(page, "IW_Corruption");
                changed |= RemoveByItem(doc, "IW_CorruptionNumber");
                changed |= RemovePieces(page, "IW_CorruptionNumber");

                // Rows sit 14 pixels apart at Y 133, 147 and 161. In each row the current value
                // runs from X 69 to 92, the divider from 92 to 98, and the maximum from 98 to 121.
                changed |= SetVitalRow(doc, "IW_HP", "Life", 133, "IW_CurrentHP", "IW_HPDivider", "IW_MaxHP");
                changed |= SetVitalRow(doc, "IW_MANA", "Mana", 147, "IW_CurrentMANA", "IW_MANADivider", "IW_MaxMANA");
                changed |= SetVitalRow(doc, "IW_ENDR", "Endurance", 161, "IW_CurrentENDR", "IW_ENDRDivider", "IW_MaxENDR");

                changed |= SetElementChildValue(doc, "IW_Weight", "Location/Y", "359");
                changed |= SetElementChildValue(doc, "IW_CurrentWeight", "Location/Y", "359");
                changed |= SetElementChildValue(doc, "IW_WeightNumber", "Location/Y", "359");
                changed |= SetElementChildValue(doc, "IW_MaxWeight", "Location/Y", "359");
                // The separator is placed 5 pixels above the weight row at 359, and the four money
                // rows are moved to the given Y positions.
                changed |= SetElementChildValue(doc, "Inv_Seperator5", "Location/Y", "354");
                changed |= SetElementChildValue(doc, "IW_Money0", "Location/Y", "113");
                changed |= SetElementChildValue(doc, "IW_Money1", "Location/Y", "139");
                changed |= SetElementChildValue(doc, "IW_Money2", "Location/Y", "163");
                changed |= SetElementChildValue(doc, "IW_Money3", "Location/Y", "189");

                // Remove the gauge divider lines; the experience gauge keeps its lines fill.
                changed |= PatchGaugeLines(doc, "IW_ExpGauge", true);
                changed |= PatchGaugeLines(doc, "IW_VitalityGauge", false);
                changed |= PatchGaugeLines(doc, "IW_AAVitalityGauge", false);

                XmlDocument fragment = LoadEmbeddedXml("gon_inventory_fragment.xml");
                XmlElement fragmentRoot = fragment.DocumentElement;
                if (fragmentRoot == null)
                    throw new InvalidOperationException("Inventory fragment has no root element.");

                List<string> pieceNames = new List<string>();
                foreach (XmlNode node in fragmentRoot.ChildNodes)
                {
                    XmlElement importedElement = node as XmlElement;
                    if (importedElement == null)
                        continue;

                    XmlNode imported = doc.ImportNode(importedElement, true);
                    // Definitions go before the InventoryWindow element in the root, but their
                    // Pieces references go on IW_InvPage below, so the controls belong to the
                    // inventory page and not to the outer window.
                    root.InsertBefore(imported, window);
                    string pieceName = importedElement.GetAttribute("item");
                    if (!string.IsNullOrEmpty(pieceName))
                        pieceNames.Add(pieceName);
                    changed = true;
                }

                foreach (string pieceName in pieceNames)
                {
                    // Any existing reference with the same name is removed before one is appended.
                    // This covers fragment names that do not start with GON_ and so survive
                    // RemoveGonControls.
                    changed |= RemovePieces(page, pieceName);
                    XmlElement piece = doc.CreateElement("Pieces");
                    piece.InnerText = pieceName;
                    page.AppendChild(piece);
                    changed = true;
                }

                if (changed)
                {
                    Backup(path, backupDir);
                    SaveXml(doc, path);
                    StatusLibrary.Log("UI patch: inventory layout updated.");
                }
            }
            catch (Exception ex)
            {
                StatusLibrary.Log("UI patch: inventory skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// The compact IW_ labels and the IWS_ stat names receive identical tooltip text. Items
        /// that are not found are skipped, and a missing TooltipReference child is created.
        /// </summary>
        private static bool PatchStatTooltips(XmlDocument doc)
        {
            bool changed = false;
            changed |= SetTooltip(doc, "IW_STR", "Increases maximum HP, melee attack power, physical damage, and carry weight.");
            changed |= SetTooltip(doc, "IW_STA", "Increases maximum HP and maximum endurance.");
            changed |= SetTooltip(doc, "IW_AGI", "Increases attack speed by 1% per 5 AGI above 75. Encumbrance does not reduce this haste.");
            changed |= SetTooltip(doc, "IW_DEX", "Improves melee accuracy, weapon proc rates, and archery and throwing.");
            changed |= SetTooltip(doc, "IW_WIS", "Increases non-physical spell and elemental weapon damage, and healing. Does not increase mana here.");
            changed |= SetTooltip(doc, "IW_INT", "Increases spell and melee critical chance. Does not increase mana here.");
            changed |= SetTooltip(doc, "IW_CHA", "Reduces resistance to detrimental non-physical spells by 1 per point above 75. Also lowers vendor prices.");

            changed |= SetTooltip(doc, "IWS_Strength", "Increases maximum HP, melee attack power, physical damage, and carry weight.");
            changed |= SetTooltip(doc, "IWS_Stamina", "Increases maximum HP and maximum endurance.");
            changed |= SetTooltip(doc, "IWS_Agility", "Increases attack speed by 1% per 5 AGI above 75. Encumbrance does not reduce this haste.");
            changed |= SetTooltip(doc, "IWS_Dexterity", "Improves melee accuracy, weapon proc rates, and archery and throwing.");
            changed |= SetTooltip(doc, "IWS_Wisdom", "Increases non-physical spell and elemental weapon damage, and healing. Does not increase mana here.");
            changed |= SetTooltip(doc, "IWS_Intelligence", "Increases spell and melee critical chance. Does not increase mana here.");
            changed |= SetTooltip(doc, "IWS_Charisma", "Reduces resistance to detrimental non-physical spells by 1 per point above 75. Also lowers vendor prices.");
            return changed;
        }

        /// <summary>
        /// Lays out one label, current, divider and max row at a shared Y. The label gets the new
        /// text and a width of 72. The numbers are placed at fixed X positions: 69 for the current
        /// value (width 23), 92 for the divider (width 6) and 98 for the max (width 23). The result
        /// is true if any single property changed.
        /// </summary>
        private static bool SetVitalRow(XmlDocument doc, string labelItem, string text, int y, string currentItem, string dividerItem, string maxItem)
        {
            string yText = y.ToString();
            bool changed = false;
            changed |= SetElementChildValue(doc, labelItem, "Text", text);
            changed |= SetElementChildValue(doc, labelItem, "Location/Y", yText);
            changed |= SetElementChildValue(doc, labelItem, "Size/CX", "72");

            changed |= SetElementChildValue(doc, currentItem, "Location/X", "69");
            changed |= SetElementChildValue(doc, currentItem, "Location/Y", yText);
            changed |= SetElementChildValue(doc, currentItem, "Size/CX", "23");

            changed |= SetElementChildValue(doc, dividerItem, "Location/X", "92");
            changed |= SetElementChildValue(doc, dividerItem, "Location/Y", yText);
            changed |= SetElementChildValue(doc, dividerItem, "Size/CX", "6");

            changed |= SetElementChildValue(doc, maxItem, "Location/X", "98");
            changed |= SetElementChildValue(doc, maxItem, "Location/Y", yText);
            changed |= SetElementChildValue(doc, maxItem, "Size/CX", "23");
            return changed;
        }

        /// <summary>
        /// Edits the GaugeDrawTemplate of one gauge. The Lines texture is always removed. LinesFill
        /// is either ensured or removed, depending on keepLinesFill. A gauge or template that is
        /// not found returns false and changes nothing.
        /// </summary>
        private static bool PatchGaugeLines(XmlDocument doc, string item, bool keepLinesFill)
        {
            XmlElement gauge = FindByItem(doc, item);
            if (gauge == null)
                return false;

            XmlElement draw = FindChild(gauge, "GaugeDrawTemplate");
            if (draw == null)
                return false;

            bool changed = false;
            changed |= RemoveChild(draw, "Lines");
            if (keepLinesFill)
            {
                // DrawLinesFill is changed only if the gauge already has that child. It is never
                // created.
                changed |= SetElementChildValue(gauge, "DrawLinesFill", "true");
                if (FindChild(draw, "LinesFill") == null)
                {
                    XmlElement linesFill = doc.CreateElement("LinesFill");
                    linesFill.InnerText = "A_GaugeLinesFill";
                    // The new LinesFill goes directly after Fill when there is one, and otherwise
                    // at the end of the template.
                    XmlElement fill = FindChild(draw, "Fill");
                    if (fill != null)
                        draw.InsertAfter(linesFill, fill);
                    else
                        draw.AppendChild(linesFill);
                    changed = true;
                }
            }
            else
            {
                changed |= RemoveChild(draw, "LinesFill");
            }
            return changed;
        }

        /// <summary>
        /// Removes every direct child of root whose item starts with "GON_", and every Pieces entry
        /// on the page whose trimmed text starts with "GON_". The match is ordinal and
        /// case-sensitive. Deeper descendants of root are not checked.
        /// </summary>
        private static bool RemoveGonControls(XmlElement root, XmlElement page)
        {
            bool changed = false;

            List<XmlNode> rootNodes = new List<XmlNode>();
            foreach (XmlNode child in root.ChildNodes)
            {
                XmlElement element = child as XmlElement;
                if (element != null && element.GetAttribute("item").StartsWith("GON_", StringComparison.Ordinal))
                    rootNodes.Add(child);
            }
            foreach (XmlNode child in rootNodes)
            {
                root.RemoveChild(child);
                changed = true;
            }

            List<XmlNode> pageChildren = new List<XmlNode>();
            foreach (XmlNode child in page.ChildNodes)
            {
                XmlElement element = child as XmlElement;
                if (element != null && element.LocalName == "Pieces")
                {
                    string text = element.InnerText == null ? "" : element.InnerText.Trim();
                    if (text.StartsWith("GON_", StringComparison.Ordinal))
                        pageChildren.Add(child);
                }
            }
            foreach (XmlNode child in pageChildren)
            {
                page.RemoveChild(child);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Only the first element in document order with this item is removed. Returns false when
        /// nothing matched.
        /// </summary>
        private static bool RemoveByItem(XmlDocument doc, string item)
        {
            XmlElement element = FindByItem(doc, item);
            if (element == null || element.ParentNode == null)
                return false;

            element.ParentNode.RemoveChild(element);
            return true;
        }

        /// <summary>
        /// Removes every Pieces child whose trimmed text equals item exactly, duplicates included.
        /// Returns true when at least one was removed.
        /// </summary>
        private static bool RemovePieces(XmlElement parent, string item)
        {
            List<XmlNode> children = new List<XmlNode>();
            foreach (XmlNode child in parent.ChildNodes)
            {
                XmlElement element = child as XmlElement;
                if (element != null && element.LocalName == "Pieces")
                {
                    string text = element.InnerText == null ? "" : element.InnerText.Trim();
                    if (string.Equals(text, item, StringComparison.Ordinal))
                        children.Add(child);
                }
            }
            foreach (XmlNode child in children)
                parent.RemoveChild(child);
            return children.Count > 0;
        }

        /// <summary>
        /// Removes the tab from IW_Subwindows by deleting its Pages entry, whose text has the form
        /// "Page:" plus the page name, for example "Page:IW_EIPage". The page definition itself
        /// stays in the document.
        /// </summary>
        private static bool RemoveTabPage(XmlDocument doc, string pageName)
        {
            XmlElement subwindows = FindByItem(doc, "IW_Subwindows");
            if (subwindows == null)
                return false;

            string item = "Page:" + pageName;
            List<XmlNode> children = new List<XmlNode>();
            foreach (XmlNode child in subwindows.ChildNodes)
            {
                XmlElement element = child as XmlElement;
                if (element != null && element.LocalName == "Pages")
                {
                    string text = element.InnerText == null ? "" : element.InnerText.Trim();
                    if (string.Equals(text, item, StringComparison.Ordinal))
                        children.Add(child);
                }
            }
            foreach (XmlNode child in children)
                subwindows.RemoveChild(child);
            return children.Count > 0;
        }

        /// <summary>
        /// Only the first direct child with that local name is removed.
        /// </summary>
        private static bool RemoveChild(XmlElement parent, string localName)
        {
            XmlElement child = FindChild(parent, localName);
            if (child == null || child.ParentNode == null)
                return false;
            child.ParentNode.RemoveChild(child);
            return true;
        }

        /// <summary>
        /// Replaces the logo texture and animation definitions. It removes any earlier copies, then
        /// builds a 128 by 128 TextureInfo and a single-frame Ui2DAnimation that covers the whole
        /// texture from 0,0. The file is saved on every run without comparing against the old
        /// content.
        /// </summary>
        private static void PatchAnimations(string uiDir, string backupDir)
        {
            string path = Path.Combine(uiDir, "EQUI_Animations.xml");
            if (!File.Exists(path))
            {
                StatusLibrary.Log("UI patch: EQUI_Animations.xml not found; skipped.");
                return;
            }

            try
            {
                XmlDocument doc = LoadXml(path);
                XmlElement root = doc.DocumentElement;
                if (root == null)
                    return;

                // The return values are ignored because the new entries are added either way.
                // Removing first keeps a single definition of each item.
                RemoveByItem(doc, "GON_LogoAnim");
                RemoveByItem(doc, "GON_Logo.tga");

                XmlElement textureInfo = doc.CreateElement("TextureInfo");
                textureInfo.SetAttribute("item", "GON_Logo.tga");
                XmlElement textureSize = AddChild(doc, textureInfo, "Size", null);
                AddChild(doc, textureSize, "CX", "128");
                AddChild(doc, textureSize, "CY", "128");

                XmlElement animation = doc.CreateElement("Ui2DAnimation");
                animation.SetAttribute("item", "GON_LogoAnim");
                XmlElement frames = AddChild(doc, animation, "Frames", null);
                AddChild(doc, frames, "Texture", "GON_Logo.tga");
                XmlElement location = AddChild(doc, frames, "Location", null);
                AddChild(doc, location, "X", "0");
                AddChild(doc, location, "Y", "0");
                XmlElement size = AddChild(doc, frames, "Size", null);
                AddChild(doc, size, "CX", "128");
                AddChild(doc, size, "CY", "128");

                // The new entries go before A_LockBtn, or else before the first Ui2DAnimation
                // directly under root, or at the end. TextureInfo is placed before the animation
                // that names it. An anchor found below root level makes InsertBefore throw, and
                // the catch logs a skip.
                XmlElement anchor = FindByItem(doc, "A_LockBtn");
                if (anchor == null)
                {
                    foreach (XmlNode child in root.ChildNodes)
                    {
                        XmlElement element = child as XmlElement;
                        if (element != null && element.LocalName == "Ui2DAnimation")
                        {
                            anchor = element;
                            break;
                        }
                    }
                }

                if (anchor != null)
                {
                    root.InsertBefore(textureInfo, anchor);
                    root.InsertBefore(animation, anchor);
                }
                else
                {
                    root.AppendChild(textureInfo);
                    root.AppendChild(animation);
                }

                Backup(path, backupDir);
                SaveXml(doc, path);
                StatusLibrary.Log("UI patch: logo animation updated.");
            }
            catch (Exception ex)
            {
                StatusLibrary.Log("UI patch: animations skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a white, single-line, empty text label named GON_PlayerName at 4,6 in the player
        /// window, replacing any copy from an earlier run. When the PlayerWindow item is not found,
        /// nothing is saved or logged.
        /// </summary>
        private static void PatchPlayerWindow(string uiDir, string backupDir)
        {
            string path = Path.Combine(uiDir, "EQUI_PlayerWindow.xml");
            if (!File.Exists(path))
            {
                StatusLibrary.Log("UI patch: EQUI_PlayerWindow.xml not found; skipped.");
                return;
            }

            try
            {
                XmlDocument doc = LoadXml(path);
                XmlElement root = doc.DocumentElement;
                XmlElement window = FindByItem(doc, "PlayerWindow");
                if (root != null && window != null)
                {
                    // Removing the earlier definition and reference first keeps one label and one
                    // Pieces entry no matter how many times this runs.
                    RemoveByItem(doc, "GON_PlayerName");
                    RemovePieces(window, "GON_PlayerName");

                    XmlElement label = doc.CreateElement("Label");
                    label.SetAttribute("item", "GON_PlayerName");
                    AddChild(doc, label, "ScreenID", "GON_PlayerName");
                    AddChild(doc, label, "EQType", "1");
                    AddChild(doc, label, "Font", "1");
                    AddChild(doc, label, "RelativePosition", "true");
                    XmlElement location = AddChild(doc, label, "Location", null);
                    AddChild(doc, location, "X", "4");
                    AddChild(doc, location, "Y", "6");
                    XmlElement size = AddChild(doc, label, "Size", null);
                    AddChild(doc, size, "CX", "100");
                    AddChild(doc, size, "CY", "14");
                    AddChild(doc, label, "Text", "");
                    XmlElement color = AddChild(doc, label, "TextColor", null);
                    AddChild(doc, color, "R", "255");
                    AddChild(doc, color, "G", "255");
                    AddChild(doc, color, "B", "255");
                    AddChild(doc, label, "NoWrap", "true");
                    AddChild(doc, label, "AlignCenter", "false");
                    AddChild(doc, label, "AlignRight", "false");

                    root.InsertBefore(label, window);
                    XmlElement pieces = doc.CreateElement("Pieces");
                    pieces.InnerText = "GON_PlayerName";
                    window.AppendChild(pieces);

                    Backup(path, backupDir);
                    SaveXml(doc, path);
                    StatusLibrary.Log("UI patch: player name label updated.");
                }
            }
            catch (Exception ex)
            {
                StatusLibrary.Log("UI patch: player window skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds three more map layer buttons after MVW_Layer3Button and moves the controls below
        /// them down by 20 pixels. Because the run stops as soon as MVW_Layer4Button exists, a file
        /// is shifted and extended only once.
        /// </summary>
        private static void PatchMapWindow(string uiDir, string backupDir)
        {
            string path = Path.Combine(uiDir, "EQUI_MapViewWnd.xml");
            if (!File.Exists(path))
            {
                StatusLibrary.Log("UI patch: EQUI_MapViewWnd.xml not found; skipped.");
                return;
            }

            try
            {
                XmlDocument doc = LoadXml(path);
                if (FindByItem(doc, "MVW_Layer4Button") != null)
                    return;

                bool changed = false;
                // For each listed control that has an integer Location/Y, 20 is added, for example
                // 40 becomes 60. Controls that are missing or have a non-numeric Y are left as
                // they are.
                string[] shiftedItems = new string[]
                {
                    "MVW_LabelsToggleButton", "MVW_ZFilterButton", "MVW_Layer1ActiveButton", "MVW_Layer2ActiveButton",
                    "MVW_Layer3ActiveButton", "MVW_LayerActiveLabel", "MVW_MinZLabel", "MVW_MaxZLabel",
                    "MVW_MinZEditBox", "MVW_MaxZEditBox"
                };
                foreach (string item in shiftedItems)
                {
                    XmlElement element = FindByItem(doc, item);
                    if (element == null)
                        continue;

                    XmlElement location = FindChild(element, "Location");
                    XmlElement locationY = location == null ? null : FindChild(location, "Y");
                    int y;
                    if (locationY != null && int.TryParse(locationY.InnerText, out y))
                    {
                        locationY.InnerText = (y + 20).ToString();
                        changed = true;
                    }
                }

                XmlElement anchor = FindByItem(doc, "MVW_Layer3Button");
                // Returning here discards the shifts made above, because the document has not been
                // saved yet.
                if (anchor == null || anchor.ParentNode == null)
                {
                    StatusLibrary.Log("UI patch: map layer buttons not found; layout skipped.");
                    return;
                }

                XmlDocument fragment = LoadEmbeddedXml("gon_map_fragment.xml");
                XmlElement fragmentRoot = fragment.DocumentElement;
                if (fragmentRoot == null)
                    throw new InvalidOperationException("Map fragment has no root element.");

                foreach (XmlNode node in fragmentRoot.ChildNodes)
                {
                    XmlElement importedElement = node as XmlElement;
                    if (importedElement == null)
                        continue;

                    XmlNode imported = doc.ImportNode(importedElement, true);
                    // Each element is inserted immediately after the anchor, so the imported
                    // elements end up in reverse fragment order. Fragment elements A, B, C become
                    // anchor, C, B, A.
                    anchor.ParentNode.InsertAfter(imported, anchor);
                    changed = true;
                }

                XmlElement toolBar = FindByItem(doc, "MVW_MapToolBar");
                if (toolBar != null)
                {
                    string[] pieceNames = new string[] { "MVW_Layer4Button", "MVW_Layer5Button", "MVW_Layer6Button" };
                    XmlNode previous = null;
                    foreach (XmlNode child in toolBar.ChildNodes)
                    {
                        XmlElement element = child as XmlElement;
                        // This comparison uses InnerText exactly as written, without the trimming
                        // that RemovePieces applies.
                        if (element != null && element.LocalName == "Pieces" && element.InnerText == "MVW_Layer3Button")
                        {
                            previous = element;
                            break;
                        }
                    }

                    foreach (string pieceName in pieceNames)
                    {
                        XmlElement piece = doc.CreateElement("Pieces");
                        piece.InnerText = pieceName;
                        if (previous != null)
                        {
                            // Moving previous forward keeps Layer4, Layer5 and Layer6 in order
                            // right after the Layer3 reference. Without that reference, all three
                            // are appended at the end, also in order.
                            toolBar.InsertAfter(piece, previous);
                            previous = piece;
                        }
                        else
                        {
                            toolBar.AppendChild(piece);
                        }
                        changed = true;
                    }
                }

                if (changed)
                {
                    Backup(path, backupDir);
                    SaveXml(doc, path);
                    StatusLibrary.Log("UI patch: map window updated.");
                }
            }
            catch (Exception ex)
            {
                StatusLibrary.Log("UI patch: map window skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the first manifest resource whose name ends with GON_Logo.tga (case-insensitive)
        /// into the UI folder. It overwrites any existing file, takes no backup, and runs every
        /// time. If no resource matches, or the stream is null, it logs that the logo was not
        /// found.
        /// </summary>
        private static void WriteLogoAsset(string uiDir)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.EndsWith("GON_Logo.tga", StringComparison.OrdinalIgnoreCase))
                    continue;

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        break;
                    // The resource is read in a loop because one Read call may return fewer bytes
                    // than requested.
                    byte[] data = new byte[stream.Length];
                    int offset = 0;
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0)
                            break;
                        offset += read;
                    }
                    File.WriteAllBytes(Path.Combine(uiDir, "GON_Logo.tga"), data);
                    StatusLibrary.Log("UI patch: logo asset written.");
                }
                return;
            }

            StatusLibrary.Log("UI patch: embedded GON_Logo.tga not found.");
        }

        /// <summary>
        /// Creates an element named name under parent and returns it, so nested structure can be
        /// built in a chain. A null text leaves the element without content.
        /// </summary>
        private static XmlElement AddChild(XmlDocument doc, XmlElement parent, string name, string text)
        {
            XmlElement child = doc.CreateElement(name);
            if (text != null)
                child.InnerText = text;
            parent.AppendChild(child);
            return child;
        }

        /// <summary>
        /// Matching on the end of the name lets the lookup ignore any prefix the build adds to
        /// manifest resource names. The first match wins, and a missing resource throws.
        /// </summary>
        private static string LoadEmbeddedText(string fileName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                    continue;

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        break;
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            throw new InvalidOperationException("Embedded " + fileName + " not found.");
        }

        private static XmlDocument LoadEmbeddedXml(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace is preserved so that whitespace between fragment elements is kept. The
            // import loops skip such non-element children.
            doc.PreserveWhitespace = true;
            doc.LoadXml(LoadEmbeddedText(fileName));
            return doc;
        }

        /// <summary>
        /// Sets the TabText child of the page found by item. Returns false when the page or its
        /// TabText child is missing, or when the text already matches.
        /// </summary>
        private static bool SetPageTabText(XmlDocument doc, string pageItem, string value)
        {
            XmlElement page = FindByItem(doc, pageItem);
            if (page == null)
                return false;
            return SetElementChildValue(page, "TabText", value);
        }

        /// <summary>
        /// Creates a TooltipReference child when there is none, so a created element always reports
        /// a change unless value is empty. An unchanged text returns false.
        /// </summary>
        private static bool SetTooltip(XmlDocument doc, string item, string value)
        {
            XmlElement element = FindByItem(doc, item);
            if (element == null)
                return false;

            XmlElement tooltip = FindChild(element, "TooltipReference");
            if (tooltip == null)
            {
                tooltip = doc.CreateElement("TooltipReference");
                element.AppendChild(tooltip);
            }

            if (tooltip.InnerText == value)
                return false;

            tooltip.InnerText = value;
            return true;
        }

        /// <summary>
        /// Finds the element by item anywhere in the document, then delegates. A missing item
        /// returns false.
        /// </summary>
        private static bool SetElementChildValue(XmlDocument doc, string item, string path, string value)
        {
            XmlElement element = FindByItem(doc, item);
            if (element == null)
                return false;

            return SetElementChildValue(element, path, value);
        }

        /// <summary>
        /// Walks a slash-separated path through first-matching direct children. For example,
        /// "Size/CX" finds Size under root and then CX under Size. A missing step, or text already
        /// equal to value, returns false. Only a real change returns true, which is what makes the
        /// patchers' changed flags meaningful.
        /// </summary>
        private static bool SetElementChildValue(XmlElement root, string path, string value)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return false;

            XmlElement current = root;
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                current = FindChild(current, parts[i]);
                if (current == null)
                    return false;
            }

            if (current.InnerText == value)
                return false;
            // Setting InnerText replaces all existing content of the element with a single text
            // node.
            current.InnerText = value;
            return true;
        }

        /// <summary>
        /// Searches all elements in document order and returns the first whose item attribute
        /// equals item exactly (ordinal). Null, empty or unmatched input returns null. Each call
        /// scans the whole document.
        /// </summary>
        private static XmlElement FindByItem(XmlDocument doc, string item)
        {
            if (doc == null || string.IsNullOrEmpty(item))
                return null;

            foreach (XmlNode node in doc.GetElementsByTagName("*"))
            {
                XmlElement element = node as XmlElement;
                if (element != null && string.Equals(element.GetAttribute("item"), item, StringComparison.Ordinal))
                    return element;
            }
            return null;
        }

        /// <summary>
        /// Looks only at direct children and returns the first element whose local name matches, or
        /// null.
        /// </summary>
        private static XmlElement FindChild(XmlElement parent, string localName)
        {
            if (parent == null)
                return null;

            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child != null && child.LocalName == localName)
                    return child;
            }
            return null;
        }

        /// <summary>
        /// Matching is case-sensitive. Null or empty input is false.
        /// </summary>
        private static bool IsGonslItem(string item)
        {
            return !string.IsNullOrEmpty(item) && item.StartsWith("GONSL_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Whitespace is preserved so that saving keeps the file's existing indentation and line
        /// breaks, even though the writer does not indent.
        /// </summary>
        private static XmlDocument LoadXml(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(path);
            return doc;
        }

        /// <summary>
        /// An existing backup is never overwritten, so the backup folder keeps the file as it was
        /// before the first patch. A copy failure is only logged, and the caller still saves.
        /// </summary>
        private static void Backup(string path, string backupDir)
        {
            try
            {
                Directory.CreateDirectory(backupDir);
                string target = Path.Combine(backupDir, Path.GetFileName(path));
                if (!File.Exists(target))
                    File.Copy(path, target, false);
            }
            catch (Exception ex)
            {
                StatusLibrary.Log("UI patch: backup failed for " + Path.GetFileName(path) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes to a sibling .gon-tmp file as UTF-8 without a byte-order mark, reparses it so
        /// that malformed output throws before the original is touched, and then swaps it in. If
        /// File.Replace throws, it falls back to an overwriting copy followed by deleting the
        /// temporary file.
        /// </summary>
        private static void SaveXml(XmlDocument doc, string path)
        {
            string tmp = path + ".gon-tmp";
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = false;
            settings.Indent = false;
            settings.Encoding = new UTF8Encoding(false);
            using (XmlWriter writer = XmlWriter.Create(tmp, settings))
            {
                doc.Save(writer);
            }
            // The parsed result is discarded. The call only proves that the written file loads as
            // XML.
            new XmlDocument().Load(tmp);

            if (File.Exists(path))
            {
                try { File.Replace(tmp, path, null); }
                catch { File.Copy(tmp, path, true); File.Delete(tmp); }
            }
            else
            {
                File.Move(tmp, path);
            }
        }

        /// <summary>
        /// Does the same suffix lookup as LoadEmbeddedText, fixed to the skills fragment. It throws
        /// when no resource matches or the matching stream is null.
        /// </summary>
        private static string LoadFragment()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.EndsWith("gon_skills_fragment.xml", StringComparison.OrdinalIgnoreCase))
                    continue;

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        break;
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            throw new InvalidOperationException("Embedded gon_skills_fragment.xml not found.");
        }
    }
}
