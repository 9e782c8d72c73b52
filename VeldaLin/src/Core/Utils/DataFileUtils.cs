/*
 * The data collections that ship with the program, one text file (UTF-8) a collection:
 * Data/Collections/<name>.txt beside the program. The first line names the columns and every
 * later line is a row; the fields of a line are separated by '=', so a field holds no '=' (base64
 * is written without its padding). Blank lines are skipped. The database page shows them as tables
 * and MiniMapCatalog reads its rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VeldaLin.Core.Utils {
    public static class DataFileUtils {
        private const char Separator = '=';

        private static string Folder => Path.Combine(AppContext.BaseDirectory, "Data", "Collections");

        // The names of the shipped collections, in alphabetical order; none without the folder.
        public static IEnumerable<string> GetCollectionNames() {
            if (!Directory.Exists(Folder))
                return Array.Empty<string>();
            return Directory.GetFiles(Folder, "*.txt")
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The rows of a collection as lines of the file, without the column line. A missing
        /// collection throws its IOException, one without a column line InvalidDataException.
        /// </summary>
        public static IEnumerable<string> ReadDataFileLine(string collection) {
            return ReadLines(collection).Skip(1).ToArray();
        }

        // The column names and the rows split into fields; false when the collection cannot be read.
        public static bool TryReadCollection(string collection, out string[] headers, out List<string[]> rows) {
            try {
                string[] lines = ReadLines(collection);
                headers = lines[0].Split(Separator);
                rows = lines.Skip(1).Select(line => line.Split(Separator)).ToList();
                return true;
            } catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException) {
                headers = null;
                rows = null;
                return false;
            }
        }

        private static string[] ReadLines(string collection) {
            string[] lines = File.ReadLines(Path.Combine(Folder, collection + ".txt"))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToArray();
            if (lines.Length == 0)
                throw new InvalidDataException("The collection " + collection + " has no column line.");
            return lines;
        }
    }
}
