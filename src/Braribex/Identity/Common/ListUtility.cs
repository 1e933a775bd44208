/*
 * An extension method that moves one list element to the front without duplicating it.
 */
namespace Braribex.Identity.Common
{
    using System.Collections.Generic;

    internal static class ListUtility
    {
        /// <summary>
        /// Returns false for a null item or one not found, leaving the list unchanged.
        /// </summary>
        public static bool MoveItemToHead<T>(this List<T> list, T item)
        {
            if (item == null)
            {
                return false;
            }
            
            bool bSuccess = list.Remove(item);
            if (bSuccess)
            {
                list.Insert(0, item);
                return true;
            }

            return false;
        }
    }
}
