namespace ZendeVio.Core.Su {
    public static class FileUtility {
        /// <summary>
        /// Deletes the files directly in directory last written before the given time. A missing
        /// directory is left alone; a file that cannot be deleted is skipped, or throws when
        /// isThrowException is set.
        /// </summary>
        public static void RemoveOldFile(string directory, DateTime before, bool isThrowException = false) {
            if (!Directory.Exists(directory)) {
                return;
            }
            foreach (var file in Directory.GetFiles(directory)) {
                try {
                    if (File.GetLastWriteTime(file) < before) {
                        File.Delete(file);
                    }
                } catch (Exception) {
                    if (isThrowException) {
                        throw;
                    }
                }
            }
        }
    }
}
