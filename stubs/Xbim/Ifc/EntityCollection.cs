// Small replacement for the xBIM toolkit (not the real library): the entities of a model, by
// entity label.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xbim.Common;

namespace Xbim.Ifc
{
    internal sealed class EntityCollection : IEntityCollection
    {
        private readonly SortedDictionary<int, PersistEntity> _entities = new SortedDictionary<int, PersistEntity>();
        private readonly IModel _model;
        private int _highestLabel;

        public EntityCollection(IModel model)
        {
            _model = model;
        }

        public int Count => _entities.Count;

        /// <summary>
        /// Works with no transaction open, unlike xBIM, whose collection throws when an entity is
        /// created outside one.
        /// </summary>
        public T New<T>() where T : class, IPersistEntity, new()
        {
            var entity = new T();
            var persistEntity = (PersistEntity)(object)entity;
            persistEntity.EntityLabel = _highestLabel + 1;
            Add(persistEntity);
            return entity;
        }

        public T New<T>(Action<T> init) where T : class, IPersistEntity, new()
        {
            var entity = New<T>();
            init(entity);
            return entity;
        }

        public IEnumerable<T> OfType<T>()
        {
            return _entities.Values.OfType<T>();
        }

        // Labels are never reused: a new entity gets a label above the highest one ever held.
        public void Add(PersistEntity entity)
        {
            entity.Model = _model;
            _entities[entity.EntityLabel] = entity;
            _highestLabel = Math.Max(_highestLabel, entity.EntityLabel);
        }

        /// <summary>
        /// Only drops the entity; xBIM's Delete also clears references other entities hold to it.
        /// </summary>
        public void Remove(IPersistEntity entity)
        {
            if (_entities.TryGetValue(entity.EntityLabel, out var held) && ReferenceEquals(held, entity))
            {
                _entities.Remove(entity.EntityLabel);
            }
        }

        public IEnumerator<IPersistEntity> GetEnumerator()
        {
            return _entities.Values.Cast<IPersistEntity>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
