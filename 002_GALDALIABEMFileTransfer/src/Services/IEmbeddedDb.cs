/*
 * Gives typed access to a LiteDB store, limited to IEntity types. It can save, query, update by
 * key, delete by BSON value, empty one collection, or empty the whole database.
 */
using LiteDB;
using GALDALIA.BEM.FileTransfer.Models;

namespace GALDALIA.BEM.FileTransfer.Services
{
    public interface IEmbeddedDb
    {
        void Save<T>(T value) where T : IEntity;

        ILiteQueryable<T> Read<T>() where T : IEntity;

        void Update<T>(string key, T value) where T : IEntity;

        void Delete<T>(BsonValue value) where T : IEntity;

        void DeleteCollectionContents<T>() where T : IEntity;

        void EmptyDatabase();
    }
}
