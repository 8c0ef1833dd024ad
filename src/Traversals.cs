using System;
using System.Collections.Generic;

namespace AOODownloader.UpdateUtils
{
    public static class Traversals
    {
        /// <summary>
        /// Calls action on each item, first to last, or last to first when reverse is set.
        /// </summary>
        public static void Traversal<T>(IList<T> list, Action<T> action, bool reverse = false)
        {
            Traversal(list, (int _, T item) => action(item), reverse);
        }

        public static void Traversal<T>(IList<T> list, Action<int, T> action, bool reverse = false)
        {
            if (reverse)
            {
                for (int index = list.Count - 1; 0 <= index; --index)
                {
                    action(index, list[index]);
                }
            }
            else
            {
                for (int index = 0; index < list.Count; ++index)
                {
                    action(index, list[index]);
                }
            }
        }
    }
}
