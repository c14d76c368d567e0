/*
 * Makes every view-model reachable from a root re-raise change notification for all of its
 * properties, so its bindings re-read their values. It walks the object graph breadth-first
 * through public properties and collection items, and calls ObservableObject's protected raiser on
 * each node it visits.
 */
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Reflex.Localization;

public static class LocRefresh
{
    // ObservableObject.OnPropertyChanged is protected; reach it once for the whole tree.
    private static readonly MethodInfo? Raise = typeof(ObservableObject)
        .GetMethod("OnPropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(PropertyChangedEventArgs)], null);

    // Empty name: every property of the object is reported as changed.
    private static readonly PropertyChangedEventArgs All = new(string.Empty);

    /// <summary>
    /// Objects are tracked by reference, so each is raised once and cycles end. The walk stops
    /// after 5000 distinct objects and does not expand past depth 6, though objects at depth 6 are
    /// still raised.
    /// </summary>
    public static void Run(object? root)
    {
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var queue = new Queue<(object Item, int Depth)>();
        if (root is not null)
            queue.Enqueue((root, 0));
        while (queue.Count > 0)
        {
            var (item, depth) = queue.Dequeue();
            if (!seen.Add(item) || seen.Count > 5000)
                continue;

            if (item is ObservableObject self)
            {
                // Handler exceptions are swallowed, so one failing object doesn't stop the walk.
                try { Raise?.Invoke(self, [All]); } catch { }
            }

            if (depth >= 6)
                continue;
            foreach (var child in Children(item))
                queue.Enqueue((child, depth + 1));
        }
    }

    private static IEnumerable<object> Children(object item)
    {
        // Collection items are followed only when they are view-models; collections nested
        // directly in a collection are skipped.
        if (item is IEnumerable list and not string)
        {
            foreach (var child in list)
            {
                if (IsViewModel(child))
                    yield return child;
            }
        }
        else
        {
            foreach (var property in item.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.GetIndexParameters().Length > 0 || !property.CanRead)
                    continue;
                var type = property.PropertyType;
                // Skips properties whose declared type is neither notifying nor enumerable, and
                // skips strings; the runtime value is checked again below.
                if (!typeof(INotifyPropertyChanged).IsAssignableFrom(type) && !typeof(IEnumerable).IsAssignableFrom(type) || type == typeof(string))
                    continue;
                object? value;
                try { value = property.GetValue(item); } catch { continue; }
                if (value is not null && (value is IEnumerable and not string || IsViewModel(value)))
                    yield return value;
            }
        }
    }

    // Only observable objects whose namespace starts with "Reflex." count as view-models.
    private static bool IsViewModel(object? value)
    {
        return value is INotifyPropertyChanged
            && value.GetType().Namespace?.StartsWith("Reflex.", StringComparison.Ordinal) == true;
    }
}
