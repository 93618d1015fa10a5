/*
 * Points the base LiteDB operations at TranslationsliteDB.db in the IxtaTra common application
 * data folder, creating the folder when it is missing.
 */
using LiteDB;
using System;
using System.IO;

namespace NortaNor.DB
{
    /// <summary>
    /// Every operation is inherited; only the file differs, so translation data is stored apart
    /// from the other databases.
    /// </summary>
    internal class TranslationsLiteDBOps : BaseLiteDBOps
    {
        internal override string GetliteDbConnectionString()
        {
            {
                string _common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra");
                if (!Directory.Exists(_common))
                {
                    Directory.CreateDirectory(_common);
                }
                return "Filename=" + System.IO.Path.Combine(_common, "TranslationsliteDB.db") + ";Connection=Shared;";
            }
        }
    }
}
