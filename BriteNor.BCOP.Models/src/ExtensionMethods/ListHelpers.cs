/*
 * Removes predicate matches from an IList in place; i-- rechecks the item that shifted into the
 * freed slot.
 */
namespace BriteNor.BCOP.Models.ExtensionMethods;

public static class ListHelpers
{
    public static void RemoveAll<T>(this IList<T> list, Predicate<T> predicate)
    {
        for (var i = 0; i < list.Count; i++)
            if (predicate(list[i]))
                list.RemoveAt(i--);
    }
}
