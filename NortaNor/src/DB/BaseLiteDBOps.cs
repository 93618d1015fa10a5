/*
 * Wraps LiteDB operations in which each call opens a new LiteDatabase on the connection string
 * from the virtual GetliteDbConnectionString, works on the collection for type T, commits and
 * disposes the database. Subclasses override only the connection string, so the same operations
 * serve separate database files in one folder. Create, Insert and CreateMany log failures and
 * return false, while Update, the reads, Commit, DeleteDB and DeleteAll log and rethrow. Create
 * and Update replace a collection's contents rather than merging into it.
 */
using LiteDB;
using Newtonsoft.Json;
using NLog;
using System.Linq;

namespace NortaNor.DB;

internal class BaseLiteDBOps
{
    private Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Each call makes sure the IxtaTra folder under the common application data directory exists
    /// and returns a shared-mode connection string for liteDB.db.
    /// </summary>
    internal virtual string GetliteDbConnectionString()
    {
        {
            string CommonApplicationData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra");
            if (!System.IO.Directory.Exists(CommonApplicationData))
            {
                System.IO.Directory.CreateDirectory(CommonApplicationData);
            }
            string liteDBFilePath = "Filename=" + System.IO.Path.Combine(CommonApplicationData, "liteDB.db") + ";Connection=Shared;";
            _logger.Info("Windows : " + liteDBFilePath);
            return liteDBFilePath;
        }
    }




    /// <summary>
    /// Replaces the whole collection for T with this single item, so after success it holds only
    /// item; any exception is logged and gives false.
    /// </summary>
    internal virtual bool Create<T>(T item)
    {
        try
        {
            using (var db = new LiteDatabase(GetliteDbConnectionString()))
            {
                var DBitems = db.GetCollection<T>();
                DBitems.DeleteAll();
                DBitems.Insert(item);
                db.Commit();
                _logger.Warn("--------- created item " + JsonConvert.SerializeObject(item));

                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            return false;
        }

    }

    /// <summary>
    /// Appends without removing existing documents, unlike Create and Update.
    /// </summary>
    internal virtual bool Insert<T>(T item)
    {
        try
        {
            using (var db = new LiteDatabase(GetliteDbConnectionString()))
            {

                var DBitems = db.GetCollection<T>();
                DBitems.Insert(item);
                db.Commit();
                _logger.Warn("--------- inserted item " + JsonConvert.SerializeObject(item));
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            return false;
        }

    }

    /// <summary>
    /// Replaces the collection's contents with items; a failure is logged with its message only and
    /// gives false.
    /// </summary>
    internal virtual bool CreateMany<T>(List<T> items)
    {
        try
        {
            using (var db = new LiteDatabase(GetliteDbConnectionString()))
            {
                var DBitems = db.GetCollection<T>();
                var oldQueueItems = DBitems.FindAll().ToList();

                DBitems.DeleteAll();
                DBitems.Insert(items);
                db.Commit();

                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to create " + ex.Message);
            Console.WriteLine(ex.Message);
            return false;
        }


    }

    /// <summary>
    /// Same delete-then-insert as Create, but a failure is rethrown to the caller instead of
    /// returned as false.
    /// </summary>
    internal virtual bool Update<T>(T prm)
    {
        try
        {
            using (var db = new LiteDatabase(GetliteDbConnectionString()))
            {
                var DBitems = db.GetCollection<T>();
                DBitems.DeleteAll();
                DBitems.Insert(prm);
                db.Commit();

                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            Console.WriteLine(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Returns default(T), null for reference types, when the collection is empty.
    /// </summary>
    internal virtual T GetFirstOrDefault<T>()
    {
        try
        {
            using (var db = new LiteDatabase(GetliteDbConnectionString()))
            {
                var items = db.GetCollection<T>();
                return items.FindAll().FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            Console.WriteLine(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// ToList materializes the results before the database is disposed, so callers can use them
    /// after the connection closes.
    /// </summary>
    internal virtual List<T> GetAll<T>()
    {
        try
        {


            using (var db = new LiteDatabase(GetliteDbConnectionString()))
            {
                var items = db.GetCollection<T>();
                return items.FindAll().ToList();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            throw;
        }
    }

    /// <summary>
    /// Opens the database for the commit and disposes it, so the file handle is released.
    /// </summary>
    internal virtual bool Commit()
    {
        try
        {
            using var db = new LiteDatabase(GetliteDbConnectionString());

            return db.Commit();
        }
        catch
        {

            throw;
        }
    }

    /// <summary>
    /// Deletes liteDB.db by fixed path rather than the file from GetliteDbConnectionString, so
    /// calling it on any subclass removes that file; a missing folder or file is a no-op.
    /// </summary>
    internal virtual void DeleteDB()
    {
        try
        {
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra");

            if (!System.IO.Directory.Exists(path))
            {
                return;
            }

            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            string CommonApplicationData = System.IO.Path.Combine(path, "liteDB.db");

            if (System.IO.File.Exists(CommonApplicationData))
            {
                System.IO.File.Delete(CommonApplicationData);

            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            throw;
        }
    }

    /// <summary>
    /// Empties the collection for T and returns the result of Commit.
    /// </summary>
    internal virtual bool DeleteAll<T>()
    {
        try
        {
            using (var db = new LiteDatabase(GetliteDbConnectionString()))
            {
                var cols = db.GetCollection<T>();
                cols.DeleteAll();
                return db.Commit();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            throw;
        }
    }
}
