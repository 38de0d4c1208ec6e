/*
 * Checks the two early exits of Program.Main. A game folder without uifiles logs a single line and
 * gets no backup folder, and an empty argument logs nothing at all.
 */
using System;
using System.IO;
using Xunit;

namespace EQEmu_Patcher.Tests
{
    [Collection("Console")]
    public class StartTests
    {
        [Fact]
        public void FolderWithoutUiFilesIsSkippedAndEmptyArgumentLogsNothing()
        {
            using (GameCopy game = new GameCopy())
            {
                Directory.Delete(Path.Combine(game.Folder, "uifiles"), true);
                // Exact equality makes that one line the entire output.
                Assert.Equal("UI patch: uifiles/default not found; skipped." + Environment.NewLine, game.Run());
                Assert.False(Directory.Exists(Path.Combine(game.Folder, "gon-backup")));
            }

            // Runs outside the using block because no game folder is needed.
            Assert.Equal("", GameCopy.RunMain(""));
        }
    }
}
