// Stand-in for TrackableEntities.Common (not served by any registry): the tracking contract shared by
// the client and server entities, and AcceptChanges, which walks an entity graph and marks it unchanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TrackableEntities
{
    /// <summary>What is to be done with an entity when its changes are applied.</summary>
    public enum TrackingState
    {
        Unchanged = 0,
        Added = 1,
        Modified = 2,
        Deleted = 3
    }

    /// <summary>An entity carrying its own change state.</summary>
    public interface ITrackable
    {
        TrackingState TrackingState { get; set; }
        ICollection<string> ModifiedProperties { get; set; }
    }

    /// <summary>An entity that can be matched with its copy returned by a service.</summary>
    public interface IMergeable
    {
        Guid EntityIdentifier { get; set; }
    }
}

namespace TrackableEntities.Common
{
    public static class TrackableExtensions
    {
        /// <summary>Marks the entity and every entity it reaches Unchanged, dropping Deleted children from their collections.</summary>
        public static void AcceptChanges(this ITrackable item)
        {
            Walk(item, new HashSet<object>(ReferenceEqualityComparer.Instance), e =>
            {
                e.TrackingState = TrackingState.Unchanged;
                e.ModifiedProperties?.Clear();
            });
        }

        /// <summary>Visits each trackable entity reachable from item once, removing Deleted ones from collections first.</summary>
        public static void Walk(ITrackable item, HashSet<object> visited, Action<ITrackable> action)
        {
            if (item == null || !visited.Add(item)) return;
            foreach (var value in NavigationValues(item))
            {
                if (value is ITrackable child)
                    Walk(child, visited, action);
                else if (value is IList list)
                {
                    for (int i = list.Count - 1; i >= 0; i--)
                        if (list[i] is ITrackable c && c.TrackingState == TrackingState.Deleted && !list.IsReadOnly)
                            list.RemoveAt(i);
                    foreach (var c in list.OfType<ITrackable>().ToList())
                        Walk(c, visited, action);
                }
            }
            action(item);
        }

        /// <summary>The values of the public properties holding an entity or a collection of entities.</summary>
        public static IEnumerable<object> NavigationValues(object item)
        {
            foreach (var p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length > 0 || !p.CanRead) continue;
                var t = p.PropertyType;
                if (typeof(ITrackable).IsAssignableFrom(t) ||
                    (typeof(IEnumerable).IsAssignableFrom(t) && t != typeof(string) &&
                     t.GetInterfaces().Concat(new[] { t }).Any(i => i.IsGenericType &&
                        i.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                        typeof(ITrackable).IsAssignableFrom(i.GetGenericArguments()[0]))))
                {
                    var v = p.GetValue(item);
                    if (v != null) yield return v;
                }
            }
        }
    }

    public sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }
}
