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
        /// Read or made once, then kept for the process, even when the file cannot be written.
        /// </summary>
        private static string _id;

        public static string GetOrCreate()
        {
            lock (Gate)
            {
                if (_id != null)
                {
                    return _id;
                }

                try
                {
                    if (File.Exists(IdPath))
                    {
                        string stored = File.ReadAllText(IdPath).Trim();
                        if (!string.IsNullOrEmpty(stored))
                        {
                            _id = stored;
                            return _id;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddinLog.Error("InstallIdStore read failed", ex);
                }

                _id = Guid.NewGuid().ToString("N");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(IdPath));
                    File.WriteAllText(IdPath, _id);
                }
                catch (Exception ex)
                {
                    AddinLog.Error("InstallIdStore write failed", ex);
                }
                return _id;
            }
        }
    }
}
