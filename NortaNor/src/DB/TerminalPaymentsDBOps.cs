/*
 * Stores terminal payments in TherminalPayments.db and looks them up by TransactionId. Lookups
 * read the whole collection through the base GetAll and filter it in memory. Create appends a
 * payment and then trims the store to the ten with the highest Ids, so only those remain available
 * to lookups such as IsReversePossible.
 */
using NortaNor.Core.Terminal;
using LiteDB;
using System;
using System.IO;
using System.Linq;

namespace NortaNor.DB
{
    internal class TerminalPaymentsDBOps : BaseLiteDBOps
    {
        internal override string GetliteDbConnectionString()
        {
            {
                string _common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra");
                if (!Directory.Exists(_common))
                {
                    Directory.CreateDirectory(_common);
                }
                return "Filename=" + System.IO.Path.Combine(_common, "TherminalPayments.db") + ";Connection=Shared;";
            }
        }

        /// <summary>
        /// Null when no payment matches; GetPaymant below throws instead.
        /// </summary>
        internal StoredPayment TryGetPaymant(string transactionId)
        {
            return this.GetAll<StoredPayment>().Where(x => x.TransactionId == transactionId).FirstOrDefault();
         }


        /// <summary>
        /// The last payment in the order GetAll returns, or null when the store is empty.
        /// </summary>
        internal StoredPayment TryGetLastPaymant()
        {
            return this.GetAll<StoredPayment>().LastOrDefault();
        }

        internal StoredPayment GetPaymant(string transactionId)
        {
            // First throws InvalidOperationException when no payment matches.
            return this.GetAll<StoredPayment>().Where(x => x.TransactionId == transactionId).First();
        }

        internal bool IsReversePossible(string transactionId)
        {
            return this.GetAll<StoredPayment>().Where(x => x.TransactionId == transactionId).Any();
        }

        /// <summary>
        /// Hides the base Create&lt;T&gt;, which would empty the collection first; this one
        /// appends, and any exception gives false without logging.
        /// </summary>
        internal bool Create(StoredPayment item)
        {
            try
            {
                using (var db = new LiteDatabase(GetliteDbConnectionString()))
                {
                    var items = db.GetCollection<StoredPayment>();
                    items.Insert(item);
                    db.Commit();
                    // Trimming runs after the commit, so the new payment is already stored if
                    // trimming fails.
                    RemoveOld();
                    return true;
                }
            }

            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Example: with 12 payments stored, the 10 with the highest Ids are kept, 2 are deleted
        /// and it returns true; with 10 or fewer nothing is deleted and it returns false.
        /// </summary>
        internal bool RemoveOld()
        {
            try
            {
                // safety: whitelist of IDs from top-10 most recent by record
                List<ObjectId> idsToExclude;

                using (var db = new LiteDatabase(GetliteDbConnectionString()))
                {
                    // GetAll opens its own connection to the same file and reads the Ids to keep
                    // before the delete runs on db.
                    idsToExclude = this.GetAll<StoredPayment>()
                        .OrderByDescending(r => r.Id)
                        .Take(10)
                        .Select(r => r.Id)
                        .ToList();
                    var items = db.GetCollection<StoredPayment>();
                    int affected = items.DeleteMany(r => !idsToExclude.Contains(r.Id));
                    db.Commit();
                    return affected > 0;
                }


            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
