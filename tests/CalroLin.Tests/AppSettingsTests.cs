/*
 * Checks that AppSettings writes its file under the redirected application-data folder and reads
 * the values back, and that it gives defaults when no file exists.
 */
using System;
using System.IO;
using Xunit;

namespace CalroLin.Tests
{
    // Each test points the user's application-data folder (XDG_CONFIG_HOME on Linux) at a new temporary folder.
    public class AppSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the random name gives every test its own
        /// empty folder, free of files from earlier tests.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public AppSettingsTests()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the CalroLin folder and the settings file that
            // Save created inside it.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void SettingsAreSavedAndReadBackFromTheFile()
        {
            AppSettings.PrinterName = "Event Printer";
            AppSettings.DuplicateEnabled = true;

            Assert.True(File.Exists(Path.Combine(_folder, "CalroLin", "settings.json")));
            Assert.True(AppSettings.DuplicateEnabled);
            Assert.Equal("Event Printer", AppSettings.PrinterName);
        }

        [Fact]
        public void FirstStartWithNoFileGivesDuplicateOffAndNoPrinter()
        {
            Assert.False(AppSettings.DuplicateEnabled);
            Assert.Equal("", AppSettings.PrinterName);
        }
    }
}
