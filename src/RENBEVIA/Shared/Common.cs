using System;
using System.IO;

namespace RENBEVIA.Shared
{
    /// <summary>
    /// Folders the service works in besides the settings folder.
    /// </summary>
    internal static class Common
    {
        /// <summary>
        /// The all-users data folder of the earlier agent, which the sync removes.
        /// </summary>
        public static string AllUsersDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Web Security Agent"); }
        }

        /// <summary>
        /// The running account's local data folder of the agent, ending in a separator; updates are
        /// downloaded into it. It is created when missing.
        /// </summary>
        public static string UserLocalAppDataFolder
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obsavio", "RENBEVIA");
                Directory.CreateDirectory(folder);
                return folder + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// True when the folder is gone afterwards.
        /// </summary>
        public static bool RemoveAllUsersDataFolderAndContents()
        {
            if (Directory.Exists(AllUsersDataFolder))
            {
                Directory.Delete(AllUsersDataFolder, true);
            }
            return !Directory.Exists(AllUsersDataFolder);
        }
    }
}
