/*
 * Gives each test its own throwaway copy of the game folder found next to the test binaries. It
 * runs Program.Main against that copy while capturing everything written to Console.Out, and it
 * offers XPath helpers that find elements by their item attribute. A test creates a GameCopy in a
 * using block and calls Run one or more times. It then reads results through Load, Item, Value,
 * Pieces and Count, and Dispose removes the whole folder. Folder is the only instance state and is
 * fixed by the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace EQEmu_Patcher.Tests
{
    /// <summary>
    /// A temporary copy of stubs/game, patched through Program.Main with the console captured.
    /// </summary>
    public sealed class GameCopy : IDisposable
    {
        /// <summary>
        /// The GUID in the name makes each instance's root unique, so separate instances never
        /// share or overwrite files.
        /// </summary>
        public readonly string Folder;

        public GameCopy()
        {
            Folder = Path.Combine(Path.GetTempPath(), "patcher-test-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(AppContext.BaseDirectory, "game");
            // Copies every file recursively and rebuilds its subfolders. File.Copy is called
            // without overwrite, which works only because the GUID folder starts empty.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps the relative layout, so game/uifiles/default/X.xml becomes
                // Folder/uifiles/default/X.xml.
                string target = Path.Combine(Folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public string UiFile(string name)
        {
            // Only builds the path, so the file may be missing, for example after a test deletes
            // it.
            return Path.Combine(Folder, "uifiles", "default", name);
        }

        public string Run()
        {
            // The copy's root is passed to Main as its only argument.
            return RunMain(Folder);
        }

        public XmlDocument Load(string name)
        {
            XmlDocument doc = new XmlDocument();
            // Throws if the file is missing or is not well-formed XML.
            doc.Load(UiFile(name));
            return doc;
        }

        public void Dispose()
        {
            // The recursive delete also removes the backup folder and any files the patcher
            // created.
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Runs the start with the given arguments and returns what it logged.
        /// </summary>
        public static string RunMain(params string[] args)
        {
            // Console.Out is process-wide, so the test classes share one xUnit collection to keep
            // these swaps from overlapping.
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                // Restoring in finally gives back the real console even when Main throws, but then
                // the exception propagates and the captured text is lost.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        public static XmlElement Item(XmlDocument doc, string item)
        {
            // Searches at any depth and returns the first match in document order. The cast of an
            // empty result gives null, which the tests use to check that an element was removed.
            return (XmlElement)doc.SelectSingleNode("//*[@item='" + item + "']");
        }

        public static int Count(XmlDocument doc, string item)
        {
            // Counts every match in the document, which lets the tests catch duplicates.
            return doc.SelectNodes("//*[@item='" + item + "']").Count;
        }

        /// <summary>
        /// The texts at the given paths under the item, joined by spaces.
        /// </summary>
        public static string Value(XmlDocument doc, string item, params string[] paths)
        {
            List<string> values = new List<string>();
            foreach (string path in paths)
            {
                // Each path is resolved relative to the item and throws if the item or path is
                // missing. For example, CC_Deity_Combo with Location/X and Size/CX yields "75
                // 105".
                values.Add(Item(doc, item).SelectSingleNode(path).InnerText);
            }
            return string.Join(" ", values);
        }

        /// <summary>
        /// The texts of the element's Pieces children, in order.
        /// </summary>
        public static List<string> Pieces(XmlDocument doc, string item)
        {
            List<string> pieces = new List<string>();
            // Matches only direct Pieces children, not nested ones.
            foreach (XmlNode node in Item(doc, item).SelectNodes("Pieces"))
            {
                pieces.Add(node.InnerText);
            }
            return pieces;
        }
    }
}
