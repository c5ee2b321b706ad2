using System;
using System.IO;

namespace IxnoVia
{
    /// <summary>
    /// One id for this installation, made on first use and kept in a file under the user's
    /// application data, so every later call and every later process reads the same value.
    /// </summary>
    internal static class InstallIdStore
    {
        private static readonly object Gate = new object();

        internal static readonly string IdPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZenneVel",
            "install-id.txt");

        /// <summary>
        /// When the file cannot be written, the id made here is kept for the rest of the process.
        /// </summary>
        private static string _unsavedId;

        public static string GetOrCreate()
        {
            lock (Gate)
            {
                try
                {
                    if (File.Exists(IdPath))
                    {
                        string stored = File.ReadAllText(IdPath).Trim();
                        if (!string.IsNullOrEmpty(stored))
                        {
                            return stored;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddinLog.Error("InstallIdStore read failed", ex);
                }

                if (_unsavedId != null)
                {
                    return _unsavedId;
                }

                string id = Guid.NewGuid().ToString("N");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(IdPath));
                    File.WriteAllText(IdPath, id);
                }
                catch (Exception ex)
                {
                    AddinLog.Error("InstallIdStore write failed", ex);
                    _unsavedId = id;
                }
                return id;
            }
        }
    }
}
