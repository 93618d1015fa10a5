/*
 * Records printed fiscal documents in a separate FiscalPrintedDocuments.db, keyed by DocumentKey
 * under a unique index. A static lock serializes lookups and saves across all instances in the
 * process, so the exists check and insert in SaveIfNotExists cannot interleave with another
 * thread's save of the same key.
 */
using NortaNor.Core.FiscalPrinter;
using LiteDB;
using System;
using System.IO;

namespace NortaNor.DB
{
    internal class FiscalPrintedDocumentsDBOps : BaseLiteDBOps
    {
        private static readonly object _lock = new object();

        internal override string GetliteDbConnectionString()
        {
            string _common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra");
            if(!Directory.Exists(_common))
            {
                Directory.CreateDirectory(_common);
            }
            return "Filename=" + System.IO.Path.Combine(_common, "FiscalPrintedDocuments.db") + ";Connection=Shared;";
        }

        /// <summary>
        /// Returns null when no document has this key.
        /// </summary>
        internal PrintedFiscalDocument? TryGet(string documentKey)
        {
            lock (_lock)
            {
                using (var db = new LiteDatabase(GetliteDbConnectionString()))
                {
                    var col = GetCollection(db);
                    return col.FindOne(x => x.DocumentKey == documentKey);
                }
            }
        }

        /// <summary>
        /// Returns true without writing when the key is already stored; otherwise inserts and
        /// returns the Commit result.
        /// </summary>
        internal bool SaveIfNotExists(PrintedFiscalDocument document)
        {
            lock (_lock)
            {
                using (var db = new LiteDatabase(GetliteDbConnectionString()))
                {
                    var col = GetCollection(db);
                    var exists = col.Exists(x => x.DocumentKey == document.DocumentKey);
                    if(exists)
                    {
                        return true;
                    }

                    col.Insert(document);
                    return db.Commit();
                } }
        }

        private ILiteCollection<PrintedFiscalDocument> GetCollection(LiteDatabase db)
        {
            var col = db.GetCollection<PrintedFiscalDocument>();
           
            
            // Runs on every open; EnsureIndex leaves an existing index in place, and the unique
            // flag makes LiteDB reject a second document with the same key.
            col.EnsureIndex(x => x.DocumentKey, true);
            return col;
        }
    }
}
