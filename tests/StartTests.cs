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
            string folder = Path.Combine(Path.GetTempPath(), "patcher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                Assert.Equal("UI patch: uifiles/default not found; skipped." + Environment.NewLine, GameCopy.RunMain(folder));
                Assert.False(Directory.Exists(Path.Combine(folder, "gon-backup")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }

            Assert.Equal("", GameCopy.RunMain(""));
        }
    }
}
