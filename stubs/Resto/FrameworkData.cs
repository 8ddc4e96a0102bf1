// Stand-in for the host SDK's Resto.Framework.Data: entity base, service call, wrappers, service errors, entity manager.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Stubs;

namespace Resto.Framework.Data
{
    /// <summary>Base of every stored entity; the stand-in hands out copies made by <see cref="CloneEntity"/>.</summary>
    public abstract class PersistedEntity
    {
        protected PersistedEntity(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; internal set; }

        public bool Deleted { get; internal set; }

        internal virtual PersistedEntity CloneEntity() => (PersistedEntity)MemberwiseClone();
    }

    public interface IServiceMethodCall<T>
    {
        T CallSync();

        T CallSync(TimeSpan timeout);
    }

    public sealed class ByValue<T>
    {
        public ByValue(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class RestoServiceException : Exception
    {
        public RestoServiceException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public enum ConnectionResult
    {
        Unknown,
        ServerUnreachable
    }

    public class RestoServiceConnectionException : RestoServiceException
    {
        public RestoServiceConnectionException(string message, ConnectionResult result, Exception inner = null)
            : base(message, inner)
        {
            Result = result;
        }

        public ConnectionResult Result { get; }
    }

    public sealed class EntityManager
    {
        public static EntityManager INSTANCE { get; } = new EntityManager();

        private EntityManager()
        {
        }

        /// <summary>Copies of the stored entities of type T that are not deleted.</summary>
        public IEnumerable<T> GetAllNotDeleted<T>() where T : PersistedEntity =>
            BackOfficeData.Locked(state => state.AllEntities()
                .OfType<T>()
                .Where(entity => !entity.Deleted)
                .Select(entity => (T)entity.CloneEntity())
                .ToList());
    }
}
