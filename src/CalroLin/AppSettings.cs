/*
 * Keeps two user settings in a JSON file under the application-data folder, with no in-memory
 * cache. Every get reads and parses the file again. Every set loads the current values, changes
 * one of them and rewrites the whole file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CalroLin
{
    public static class AppSettings
    {
        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalroLin", "settings.json");

        public static bool DuplicateEnabled { get => Load().DuplicateEnabled; set { var s = Load(); s.DuplicateEnabled = value; Save(s); } }
        public static string PrinterName { get => Load().PrinterName; set { var s = Load(); s.PrinterName = value; Save(s); } }

        private class Values
        {
            public bool DuplicateEnabled { get; set; }
            public string PrinterName { get; set; } = "";
        }

        /// <summary>
        /// When there is no file yet, the defaults are DuplicateEnabled false and PrinterName
        /// empty.
        /// </summary>
        private static Values Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<Values>(File.ReadAllText(FilePath)) : new Values();

        private static void Save(Values values)
        {
            // Creates the CalroLin folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }
}
