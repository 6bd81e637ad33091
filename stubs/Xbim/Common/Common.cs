// Small replacement for the xBIM toolkit (not the real library): the model and entity
// interfaces of Xbim.Common.
using System;
using System.Collections.Generic;

namespace Xbim.Common
{
    public interface IPersistEntity
    {
        int EntityLabel { get; }

        IModel Model { get; }
    }

    public interface IModel
    {
        IEntityCollection Instances { get; }

        void Delete(IPersistEntity entity);
    }

    public interface IEntityCollection : IEnumerable<IPersistEntity>
    {
        int Count { get; }

        T New<T>() where T : class, IPersistEntity, new();

        T New<T>(Action<T> init) where T : class, IPersistEntity, new();

        IEnumerable<T> OfType<T>();
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
    }

    public enum ProjectUnits
    {
        SIUnitsUK
    }
}
