// Stand-in for TrackableEntities.Client (not served by any registry): client entities that mark
// themselves Modified when a tracked property changes, and a collection that marks items Added or
// Deleted, hands out copies of just the changes and merges a service's answer back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using TrackableEntities.Common;

namespace TrackableEntities.Client
{
    /// <summary>Base of the client entities: change notification plus self-tracking.</summary>
    public abstract class EntityBase : ITrackable, IMergeable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public TrackingState TrackingState { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public Guid EntityIdentifier { get; set; }

        /// <summary>Set by the ChangeTrackingCollection holding the entity.</summary>
        internal bool IsTracking;

        protected virtual void NotifyPropertyChanged<TResult>(Expression<Func<TResult>> property)
        {
            var member = (property.Body as MemberExpression)?.Member as PropertyInfo;
            var name = member?.Name;
            if (IsTracking && member != null && !ChangeTrackingHelper.IsNavigation(member.PropertyType)
                && TrackingState != TrackingState.Added && TrackingState != TrackingState.Deleted)
            {
                TrackingState = TrackingState.Modified;
                if (ModifiedProperties == null) ModifiedProperties = new HashSet<string>();
                if (!ModifiedProperties.Contains(name)) ModifiedProperties.Add(name);
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        internal EntityBase ShallowCopy() => (EntityBase)MemberwiseClone();
    }

    internal interface ITrackingCollection
    {
        bool Tracking { get; set; }
        void SetTracking(bool on, HashSet<object> visited);
        IEnumerable<EntityBase> AllItems { get; }
        ITrackingCollection NewEmpty();
        void AddUntracked(EntityBase item);
        void RemoveUntracked(EntityBase item);
    }

    /// <summary>
    /// Tracks the entities it holds: with Tracking on, an added item is marked Added, a removed one
    /// Deleted (and kept for GetChanges), and property changes mark an item Modified.
    /// </summary>
    public class ChangeTrackingCollection<TEntity> : ObservableCollection<TEntity>, ITrackingCollection
        where TEntity : EntityBase
    {
        private readonly List<TEntity> _deleted = new List<TEntity>();
        private bool _tracking;

        public ChangeTrackingCollection() { }

        public ChangeTrackingCollection(bool enableTracking) { Tracking = enableTracking; }

        public ChangeTrackingCollection(IEnumerable<TEntity> entities, bool disableTracking = false)
        {
            foreach (var e in entities) Add(e);
            Tracking = !disableTracking;
        }

        /// <summary>The entity owning this collection (set for many-to-many collections).</summary>
        public ITrackable Parent { get; set; }

        public bool Tracking
        {
            get { return _tracking; }
            set
            {
                _tracking = value;
                var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
                foreach (var item in this) ChangeTrackingHelper.SetTracking(item, value, visited);
            }
        }

        /// <summary>Tracking set from a parent's graph walk, which goes on with the same visited set (graphs may be cyclic).</summary>
        void ITrackingCollection.SetTracking(bool on, HashSet<object> visited)
        {
            _tracking = on;
            foreach (var item in ((ITrackingCollection)this).AllItems.ToList()) ChangeTrackingHelper.SetTracking(item, on, visited);
        }

        protected override void InsertItem(int index, TEntity item)
        {
            if (_tracking)
            {
                _deleted.Remove(item);
                if (item.TrackingState != TrackingState.Deleted) item.TrackingState = TrackingState.Added;
                ChangeTrackingHelper.SetTracking(item, true, new HashSet<object>(ReferenceEqualityComparer.Instance));
            }
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            if (_tracking) MarkRemoved(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            if (_tracking) foreach (var item in this) MarkRemoved(item);
            else _deleted.Clear();
            base.ClearItems();
        }

        private void MarkRemoved(TEntity item)
        {
            if (item.TrackingState == TrackingState.Added)
            {
                item.TrackingState = TrackingState.Unchanged;
                return;
            }
            item.TrackingState = TrackingState.Deleted;
            item.ModifiedProperties?.Clear();
            item.IsTracking = false;
            _deleted.Add(item);
        }

        /// <summary>Copies of the changed entities, each holding only its changed children.</summary>
        public ChangeTrackingCollection<TEntity> GetChanges()
        {
            var copies = new Dictionary<object, EntityBase>(ReferenceEqualityComparer.Instance);
            var result = new ChangeTrackingCollection<TEntity>();
            foreach (var item in ((ITrackingCollection)this).AllItems.ToList())
            {
                if (!ChangeTrackingHelper.HasChanges(item, new HashSet<object>(ReferenceEqualityComparer.Instance))) continue;
                result.Add((TEntity)ChangeTrackingHelper.CopyChanges(item, copies));
            }
            return result;
        }

        public void MergeChanges(params TEntity[] updatedItems) => MergeChanges((IEnumerable<TEntity>)updatedItems);

        /// <summary>Copies the values of entities returned by a service into the matching originals (same EntityIdentifier) and accepts their changes.</summary>
        public void MergeChanges(IEnumerable<TEntity> updatedItems)
        {
            var tracking = _tracking;
            Tracking = false;
            foreach (var updated in updatedItems.Where(u => u != null))
            {
                var original = ((ITrackingCollection)this).AllItems
                    .FirstOrDefault(o => o.EntityIdentifier != Guid.Empty && o.EntityIdentifier == updated.EntityIdentifier);
                if (original == null) continue;
                ChangeTrackingHelper.Merge(original, updated, new HashSet<object>(ReferenceEqualityComparer.Instance));
                if (original.TrackingState == TrackingState.Deleted) { _deleted.Remove((TEntity)original); continue; }
                original.AcceptChanges();
                _deleted.RemoveAll(d => d.TrackingState != TrackingState.Deleted);
            }
            Tracking = tracking;
        }

        IEnumerable<EntityBase> ITrackingCollection.AllItems => this.Concat(_deleted);
        ITrackingCollection ITrackingCollection.NewEmpty() => new ChangeTrackingCollection<TEntity>();
        void ITrackingCollection.AddUntracked(EntityBase item) => base.InsertItem(Count, (TEntity)item);
        void ITrackingCollection.RemoveUntracked(EntityBase item)
        {
            _deleted.Remove((TEntity)item);
            var i = IndexOf((TEntity)item);
            if (i >= 0) base.RemoveItem(i);
        }
    }

    public static class ChangeTrackingExtensions
    {
        /// <summary>Gives item the EntityIdentifier of source, so that MergeChanges matches item with source's original.</summary>
        public static void SetEntityIdentifier(this IMergeable item, IMergeable source)
        {
            item.EntityIdentifier = source.EntityIdentifier;
        }
    }

    internal static class ChangeTrackingHelper
    {
        public static bool IsNavigation(Type t) =>
            typeof(ITrackable).IsAssignableFrom(t) || typeof(ITrackingCollection).IsAssignableFrom(t);

        private static IEnumerable<PropertyInfo> Properties(object o) =>
            o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0);

        public static void SetTracking(EntityBase e, bool on, HashSet<object> visited)
        {
            if (e == null || !visited.Add(e)) return;
            e.IsTracking = on;
            foreach (var p in Properties(e).Where(p => IsNavigation(p.PropertyType)))
            {
                var v = p.GetValue(e);
                if (v is ITrackingCollection c)
                {
                    if (!visited.Add(c)) continue;
                    c.SetTracking(on, visited);
                }
                else SetTracking(v as EntityBase, on, visited);
            }
        }

        public static bool HasChanges(EntityBase e, HashSet<object> visited)
        {
            if (e == null || !visited.Add(e)) return false;
            if (e.TrackingState != TrackingState.Unchanged) return true;
            foreach (var p in Properties(e).Where(p => IsNavigation(p.PropertyType)))
            {
                var v = p.GetValue(e);
                if (v is ITrackingCollection c ? c.AllItems.Any(i => HasChanges(i, visited)) : HasChanges(v as EntityBase, visited))
                    return true;
            }
            return false;
        }

        /// <summary>A copy of e whose collections hold only changed children and whose unchanged references are left out.</summary>
        public static EntityBase CopyChanges(EntityBase e, Dictionary<object, EntityBase> copies)
        {
            if (copies.TryGetValue(e, out var done)) return done;
            if (e.EntityIdentifier == Guid.Empty) e.EntityIdentifier = Guid.NewGuid();
            var copy = e.ShallowCopy();
            copies[e] = copy;
            copy.IsTracking = false;
            if (e.ModifiedProperties != null) copy.ModifiedProperties = new HashSet<string>(e.ModifiedProperties);
            foreach (var p in Properties(e).Where(p => p.CanWrite && IsNavigation(p.PropertyType)))
            {
                var v = p.GetValue(e);
                if (v is ITrackingCollection c)
                {
                    var newColl = c.NewEmpty();
                    foreach (var child in c.AllItems.Where(i => HasChanges(i, new HashSet<object>(ReferenceEqualityComparer.Instance))).ToList())
                        newColl.AddUntracked(CopyChanges(child, copies));
                    p.SetValue(copy, newColl);
                }
                else if (v is EntityBase r)
                    p.SetValue(copy, HasChanges(r, new HashSet<object>(ReferenceEqualityComparer.Instance)) ? CopyChanges(r, copies) : null);
            }
            return copy;
        }

        /// <summary>Copies updated's values into original, merging children matched by EntityIdentifier and dropping Deleted children.</summary>
        public static void Merge(EntityBase original, EntityBase updated, HashSet<object> visited)
        {
            if (!visited.Add(original)) return;
            foreach (var p in Properties(original).Where(p => p.CanWrite))
            {
                if (p.Name == nameof(ITrackable.TrackingState) || p.Name == nameof(ITrackable.ModifiedProperties) ||
                    p.Name == nameof(IMergeable.EntityIdentifier)) continue;
                var o = p.GetValue(original);
                var u = p.GetValue(updated);
                if (o is ITrackingCollection oc)
                {
                    foreach (var child in oc.AllItems.Where(i => i.TrackingState == TrackingState.Deleted).ToList())
                        oc.RemoveUntracked(child);
                    if (u is IEnumerable uc)
                        foreach (var uchild in uc.OfType<EntityBase>())
                        {
                            var ochild = oc.AllItems.FirstOrDefault(i => i.EntityIdentifier != Guid.Empty && i.EntityIdentifier == uchild.EntityIdentifier);
                            if (ochild != null) Merge(ochild, uchild, visited);
                        }
                }
                else if (o is EntityBase or && u is EntityBase ur && or.EntityIdentifier != Guid.Empty && or.EntityIdentifier == ur.EntityIdentifier)
                    Merge(or, ur, visited);
                else if (!IsNavigation(p.PropertyType))
                    p.SetValue(original, u);
            }
        }
    }
}
