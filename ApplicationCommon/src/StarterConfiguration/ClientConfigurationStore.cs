using System;
using System.IO;
using System.Linq;
using LiteDB;

namespace ApplicationCommon.StarterConfiguration
{
    /// <summary>
    /// Reads the client configuration the program keeps in its LiteDB file.
    /// </summary>
    internal static class ClientConfigurationStore
    {
        internal static string DatabaseFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra", "liteDB.db");

        /// <summary>
        /// Null when nobody has signed in at this workstation.
        /// </summary>
        internal static ClientConfiguration Load()
        {
            if (!File.Exists(DatabaseFile))
                return null;

            using (var db = new LiteDatabase("Filename=" + DatabaseFile + ";Connection=Shared;"))
            {
                return db.GetCollection<ClientConfiguration>().FindAll().FirstOrDefault();
            }
        }
    }
}
