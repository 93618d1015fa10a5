/*
 * Points the base LiteDB operations at liteDB.db in the IxtaTra folder, the same file the base
 * class uses by default.
 */
using LiteDB;
using System;
using System.IO;

namespace NortaNor.DB
{
    /// <summary>
    /// Differs from BaseLiteDBOps only by skipping the base class's log line for the path.
    /// </summary>
    internal class MainLiteDBOos : BaseLiteDBOps
    {
        internal override string GetliteDbConnectionString()
        {
            {
                string _common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra");
                if (!Directory.Exists(_common))
                {
                    Directory.CreateDirectory(_common);
                }
                return "Filename=" + System.IO.Path.Combine(_common, "liteDB.db") + ";Connection=Shared;";
            }
        }
    }
}
