using System;
using System.IO;

namespace Fendelor.Plugin.Services {
    public static class Utilities {
        /// <summary>
        /// Digits only, down to the millisecond, so that each export gets its own file names.
        /// </summary>
        public static string GetTimestamp(DateTime value) {
            return value.ToString("yyyyMMddHHmmssfff");
        }

        /// <summary>
        /// Date prefix of the storage keys, ending in "/".
        /// </summary>
        public static string GetKeyDate() {
            return DateTime.Now.ToString("yyyy-MM-dd") + "/";
        }

        public static void DeleteFiles(string filePath) {
            File.Delete(filePath);
        }
    }
}
