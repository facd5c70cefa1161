// Stand-in for TrackableEntities.EF6 (not served by any registry): applies the tracking state that
// an entity graph carries to an Entity Framework 6 DbContext (Added, Modified with just the listed
// properties, Deleted; in many-to-many collections Added and Deleted add or remove the link), and
// loads the entities a graph refers to by foreign key.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Threading.Tasks;
using TrackableEntities.Common;

namespace TrackableEntities.EF6
{
    public static class DbContextExtensions
    {
        public static void ApplyChanges(this DbContext context, ITrackable item) => new ChangeApplier(context).Apply(item);

        public static void ApplyChanges(this DbContext context, IEnumerable<ITrackable> items)
        {
            foreach (var item in items) context.ApplyChanges(item);
        }

        /// <summary>Marks item Deleted together with the children it owns one-to-many.</summary>
        public static void MarkDeleted(this DbContext context, ITrackable item)
        {
            var model = new ModelInfo(context);
            var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
            void Mark(ITrackable e)
            {
                if (e == null || !visited.Add(e)) return;
                e.TrackingState = TrackingState.Deleted;
                foreach (var nav in model.Navigations(e))
                    if (nav.FromEndMember.RelationshipMultiplicity != RelationshipMultiplicity.Many &&
                        nav.ToEndMember.RelationshipMultiplicity == RelationshipMultiplicity.Many &&
                        model.Value(e, nav) is IEnumerable children)
                        foreach (var c in children.OfType<ITrackable>().ToList()) Mark(c);
            }
            Mark(item);
        }

        /// <summary>Fills each empty reference in the graph whose foreign key is set.</summary>
        public static async Task LoadRelatedEntitiesAsync(this DbContext context, ITrackable item)
        {
            var model = new ModelInfo(context);
            var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
            async Task Load(object e)
            {
                if (e == null || !visited.Add(e) || model.EntityType(e.GetType()) == null) return;
                foreach (var nav in model.Navigations(e))
                {
                    var value = model.Value(e, nav);
                    if (value is IEnumerable children)
                    {
                        foreach (var c in children.Cast<object>().ToList()) await Load(c);
                        continue;
                    }
                    if (value == null)
                    {
                        var fk = nav.GetDependentProperties().Select(p => e.GetType().GetProperty(p.Name).GetValue(e)).ToArray();
                        if (fk.Length == 0 || fk.Any(v => v == null)) continue;
                        var prop = e.GetType().GetProperty(nav.Name);
                        value = await context.Set(prop.PropertyType).FindAsync(fk);
                        if (value == null) continue;
                        prop.SetValue(e, value);
                    }
                    await Load(value);
                }
            }
            await Load(item);
        }
    }

    /// <summary>What the model says about the entity classes.</summary>
    internal sealed class ModelInfo
    {
        public readonly ObjectContext ObjectContext;
        private readonly MetadataWorkspace _workspace;

        public ModelInfo(DbContext context)
        {
            ObjectContext = ((IObjectContextAdapter)context).ObjectContext;
            _workspace = ObjectContext.MetadataWorkspace;
        }

        public EntityType EntityType(Type clrType)
        {
            var t = ObjectContext.GetObjectType(clrType);
            _workspace.LoadFromAssembly(t.Assembly);
            // The conceptual type: it knows the foreign keys of its navigations.
            return _workspace.TryGetItem(t.FullName, DataSpace.OSpace, out EntityType et) ? (EntityType)_workspace.GetEdmSpaceType(et) : null;
        }

        public IEnumerable<NavigationProperty> Navigations(object e) =>
            EntityType(e.GetType())?.NavigationProperties ?? Enumerable.Empty<NavigationProperty>();

        public object Value(object e, NavigationProperty nav) => e.GetType().GetProperty(nav.Name).GetValue(e);

        public static bool IsManyToMany(NavigationProperty nav) =>
            nav.FromEndMember.RelationshipMultiplicity == RelationshipMultiplicity.Many &&
            nav.ToEndMember.RelationshipMultiplicity == RelationshipMultiplicity.Many;

        /// <summary>The key values, or null while the key still has its default value.</summary>
        public object[] Key(object e)
        {
            var et = EntityType(e.GetType());
            var values = et.KeyMembers.Select(k => e.GetType().GetProperty(k.Name).GetValue(e)).ToArray();
            return values.All(v => v == null || v.Equals(Activator.CreateInstance(v.GetType()))) ? null : values;
        }

        /// <summary>The instance the context already tracks under e's key, if any.</summary>
        public object Tracked(object e, object[] key)
        {
            var et = EntityType(e.GetType());
            var root = et;
            while (root.BaseType is EntityType b) root = b;
            var container = _workspace.GetEntityContainer(ObjectContext.DefaultContainerName, DataSpace.CSpace);
            var set = container.BaseEntitySets.OfType<EntitySet>().FirstOrDefault(s => s.ElementType.Name == root.Name);
            if (set == null) return null;
            var entityKey = new EntityKey(container.Name + "." + set.Name,
                et.KeyMembers.Select((k, i) => new KeyValuePair<string, object>(k.Name, key[i])));
            return ObjectContext.ObjectStateManager.TryGetObjectStateEntry(entityKey, out var entry) ? entry.Entity : null;
        }
    }

    internal sealed class ChangeApplier
    {
        private sealed class Node
        {
            public ITrackable Entity, Parent;
            public NavigationProperty Nav;
            public bool First;
            public bool ManyToMany => Nav != null && ModelInfo.IsManyToMany(Nav);
        }

        private readonly DbContext _context;
        private readonly ModelInfo _model;
        private readonly List<Node> _nodes = new List<Node>();
        private readonly HashSet<object> _visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<string, ITrackable> _byKey = new Dictionary<string, ITrackable>();
        private readonly HashSet<object> _tracked = new HashSet<object>(ReferenceEqualityComparer.Instance);

        public ChangeApplier(DbContext context)
        {
            _context = context;
            _model = new ModelInfo(context);
        }

        public void Apply(ITrackable root)
        {
            Collect(root, null, null);
            var first = _nodes.Where(n => n.First).ToList();
            // New entities first: adding one adds what it reaches, which the next steps correct.
            foreach (var n in first.Where(IsNew))
                if (_context.Entry(n.Entity).State != EntityState.Added)
                    _context.Set(ObjectContext.GetObjectType(n.Entity.GetType())).Add(n.Entity);
            foreach (var n in first.Where(n => !IsNew(n) && !IsDeleted(n) && !IsNewChild(n)))
            {
                var entry = _context.Entry(n.Entity);
                if (entry.State == EntityState.Detached || entry.State == EntityState.Added)
                    entry.State = EntityState.Unchanged;
                if (n.Entity.TrackingState == TrackingState.Modified) SetModified(entry, n.Entity.ModifiedProperties);
            }
            foreach (var n in first.Where(IsDeleted))
                _context.Entry(n.Entity).State = EntityState.Deleted;
            // A link can be reached from both of its ends: Added outranks Unchanged, Deleted both.
            var links = _nodes.Where(n => n.ManyToMany).Select(n => new { n, state = LinkState(n) }).OrderBy(l => l.state == EntityState.Unchanged ? 0 : l.state == EntityState.Added ? 1 : 2);
            foreach (var l in links.ToList())
                _model.ObjectContext.ObjectStateManager.ChangeRelationshipState(l.n.Parent, l.n.Entity, l.n.Nav.Name, l.state);
        }

        private EntityState LinkState(Node n)
        {
            var parentState = _context.Entry(n.Parent).State;
            var childState = _context.Entry(n.Entity).State;
            return n.Entity.TrackingState == TrackingState.Deleted || parentState == EntityState.Deleted || childState == EntityState.Deleted
                ? EntityState.Deleted
                : n.Entity.TrackingState == TrackingState.Added || parentState == EntityState.Added || childState == EntityState.Added
                    ? EntityState.Added : EntityState.Unchanged;
        }

        /// <summary>An Added entity is inserted, except an existing one newly linked many-to-many.</summary>
        private bool IsNew(Node n) =>
            n.Entity.TrackingState == TrackingState.Added && !(n.ManyToMany && _model.Key(n.Entity) != null);

        /// <summary>A child not yet saved, in a one-to-many collection of an Added parent, is inserted with it.</summary>
        private bool IsNewChild(Node n) =>
            n.Parent != null && !n.ManyToMany && n.Nav.ToEndMember.RelationshipMultiplicity == RelationshipMultiplicity.Many
            && _model.Key(n.Entity) == null && _context.Entry(n.Parent).State == EntityState.Added;

        /// <summary>A Deleted entity is deleted, except in a many-to-many collection, where only the link goes.</summary>
        private static bool IsDeleted(Node n) => n.Entity.TrackingState == TrackingState.Deleted && !n.ManyToMany;

        private static void SetModified(DbEntityEntry entry, ICollection<string> modifiedProperties)
        {
            if (modifiedProperties == null || modifiedProperties.Count == 0)
            {
                entry.State = EntityState.Modified;
                return;
            }
            foreach (var name in modifiedProperties.Intersect(entry.CurrentValues.PropertyNames).ToList())
                entry.Property(name).IsModified = true;
        }

        /// <summary>Lists the graph, using one instance per key (the tracked one where there is one).</summary>
        private void Collect(ITrackable e, ITrackable parent, NavigationProperty nav)
        {
            if (_model.EntityType(e.GetType()) == null) return;
            var key = _model.Key(e);
            if (key != null && !_visited.Contains(e))
            {
                var id = ObjectContext.GetObjectType(e.GetType()).FullName + ":" + string.Join(",", key);
                if (!_byKey.TryGetValue(id, out var canonical))
                {
                    canonical = (_model.Tracked(e, key) as ITrackable) ?? e;
                    if (!ReferenceEquals(canonical, e))
                    {
                        if (parent != null) _tracked.Add(canonical);
                        if (parent == null) _model.ObjectContext.Detach(canonical);
                        else
                        {
                            var entry = _context.Entry(canonical);
                            if (e.TrackingState == TrackingState.Modified) entry.CurrentValues.SetValues(e);
                            canonical.TrackingState = e.TrackingState;
                            canonical.ModifiedProperties = e.ModifiedProperties;
                        }
                        if (parent == null) canonical = e;
                    }
                    _byKey[id] = canonical;
                }
                if (!ReferenceEquals(canonical, e))
                {
                    Replace(parent, nav, e, canonical);
                    e = canonical;
                }
            }
            var first = _visited.Add(e);
            _nodes.Add(new Node { Entity = e, Parent = parent, Nav = nav, First = first });
            // A tracked entity's own graph is the context's already.
            if (!first || _tracked.Contains(e)) return;
            foreach (var n in _model.Navigations(e))
            {
                var value = _model.Value(e, n);
                if (value is IEnumerable children)
                    foreach (var c in children.OfType<ITrackable>().ToList()) Collect(c, e, n);
                else if (value is ITrackable r) Collect(r, e, n);
            }
        }

        private void Replace(ITrackable parent, NavigationProperty nav, ITrackable old, ITrackable canonical)
        {
            var value = _model.Value(parent, nav);
            if (value is IList list)
            {
                var i = list.IndexOf(old);
                if (list.Contains(canonical)) list.RemoveAt(i);
                else list[i] = canonical;
            }
            else parent.GetType().GetProperty(nav.Name).SetValue(parent, canonical);
        }
    }
}
