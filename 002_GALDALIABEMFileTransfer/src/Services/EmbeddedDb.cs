/*
 * Keeps every entity in one password-protected LiteDB file opened once per instance, with one
 * collection per entity type. Save is an upsert keyed on ID, Read returns a query the caller
 * filters and runs, and the delete methods clear one record, one collection or every collection.
 */
using GALDALIA.BEM.FileTransfer.Models;
using LiteDB;
using System.Linq.Expressions;

namespace GALDALIA.BEM.FileTransfer.Services
{
    public class EmbeddedDb : IEmbeddedDb
    {
        private LiteDatabase _context;
        public EmbeddedDb()
        {
            _context = CreateContext();
        }

        private LiteDatabase CreateContext()
        {
            // Ordinal comparison under the fi-FI culture, so query string matching compares
            // characters exactly rather than by language rules.
            var collation = new Collation("fi-FI/Ordinal");
            var connectionString = new ConnectionString()
            {
                Filename = "AppData.db",
                Password = "CHANGE_ME_DB_PASSWORD", 
                Collation = collation
            };

            var context = new LiteDatabase(connectionString);
            return context;
        }

        public void Delete<T>(BsonValue value) where T : IEntity
        {
            var collection = GetCollection<T>(_context);
            collection.Delete(value);
        }

        public ILiteQueryable<T> Read<T>() where T : IEntity
        {
            var collection = GetCollection<T>(_context);
            return collection.Query();
        }

        public void Save<T>(T value) where T : IEntity
        {
            var collection = GetCollection<T>(_context);
            // An existing ID takes Update and a new one takes Insert, so saving the same entity
            // twice leaves one record.
            if(collection.Exists(_ => _.ID == value.ID))
            {
                collection.Update(value);
            }
            else
            {
                collection.Insert(value);
            }
            collection.EnsureIndex(x => x.ID);
        }

        public void Update<T>(string key, T value) where T : IEntity
        {
            var collection = GetCollection<T>(_context);
            collection.Update(value);
        }

        private ILiteCollection<T> GetCollection<T>(ILiteDatabase db)
        {
            // The collection name is the bare type name, so every entity of a given type lands in
            // one collection.
            string name = typeof(T).Name;
            return db.GetCollection<T>(name);
        }

        public void DeleteCollectionContents<T>() where T : IEntity
        {
            var collection = GetCollection<T>(_context);
            collection.DeleteAll();
        }

        public void EmptyDatabase()
        {
            // Walks every collection in the file, including ones no entity type maps to, and
            // empties each while keeping the collection itself.
            var names = _context.GetCollectionNames();

            foreach (var item in names)
            {
                ILiteCollection<BsonDocument> c = _context.GetCollection(item);
                c.DeleteAll();
            }
        }
    }
}
