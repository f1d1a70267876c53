/*
 * Helpers for the client store refresh. Resolve turns host IDs into local values and collects the
 * IDs it can't resolve. Matches checks whether a list already holds the same objects in the same
 * order. IndexedListReader copies any object with a public Count and an int indexer into a List<T>
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LocalStoreClientSyncFix
{
    internal static class StoreSnapshot
    {
        /// <summary>
        /// Keeps input order. With ids 2, -1, 7 and localCount 5, -1 and 7 fail the range check and
        /// go to unresolved. ID 2 is looked up and kept only if available accepts it. Duplicate IDs
        /// are each resolved again.
        /// </summary>
        internal static List<T> Resolve<T>(
            IList<int> ids,
            int localCount,
            Func<int, T> lookup,
            Predicate<T> available,
            out List<int> unresolved)
        {
            List<T> values = new List<T>(ids.Count);
            unresolved = new List<int>();
            foreach (int id in ids)
            {
                // The range check runs first, so lookup only receives indexes from 0 to
                // localCount-1.
                if (id < 0 || id >= localCount) { unresolved.Add(id); continue; }
                T value = lookup(id);
                if (!available(value)) { unresolved.Add(id); continue; }
                values.Add(value);
            }
            return values;
        }

        internal static bool Matches<T>(IList<T> current, IList<T> desired) where T : class
        {
            // A null current list never matches, even an empty desired list, so the caller then
            // creates one.
            if (current == null || current.Count != desired.Count) return false;
            for (int index = 0; index < desired.Count; index++)
            {
                if (!ReferenceEquals(current[index], desired[index])) return false;
            }
            return true;
        }
    }

    internal sealed class IndexedListReader<T>
    {
        private readonly PropertyInfo count;
        private readonly PropertyInfo item;

        internal IndexedListReader(Type listType)
        {
            if (listType == null) throw new ArgumentNullException("listType");
            count = listType.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public);
            // Reflection exposes the indexer as the property named Item, taking one int parameter
            // and here required to return T.
            item = listType.GetProperty("Item", BindingFlags.Instance | BindingFlags.Public, null, typeof(T), new[] { typeof(int) }, null);
            if (count == null || count.PropertyType != typeof(int) || count.GetGetMethod() == null) throw new MissingMemberException(listType.FullName, "public int Count getter");
            if (item == null || item.GetGetMethod() == null) throw new MissingMemberException(listType.FullName, "public " + typeof(T).FullName + " this[int] getter");
        }

        internal List<T> Read(object list)
        {
            if (list == null) throw new ArgumentNullException("list");
            // Count is read once. With a count of 3, the getter is called for indexes 0, 1 and 2
            // and each value is cast to T.
            int total = (int)count.GetValue(list, null);
            List<T> values = new List<T>(total);
            for (int index = 0; index < total; index++) values.Add((T)item.GetValue(list, new object[] { index }));
            return values;
        }
    }
}
