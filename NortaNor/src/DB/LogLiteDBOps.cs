/*
 * Points the base LiteDB operations at LogliteDB.db in the IxtaTra common application data folder,
 * creating the folder when it is missing.
 */
using LiteDB;
using System;
using System.IO;

namespace NortaNor.DB
{
    /// <summary>
    /// Inherits every operation unchanged; only the database file differs.
    /// </summary>
    internal class LogLiteDBOps : BaseLiteDBOps
    {
        internal override string GetliteDbConnectionString()
        {
            {
                string _common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra");
                if (!Directory.Exists(_common))
                {
                    Directory.CreateDirectory(_common);
                }
                return "Filename=" + System.IO.Path.Combine(_common, "LogliteDB.db") + ";Connection=Shared;";
            }
        }
    }
}
