/*
 * Lazily merges several already sorted sequences into one sorted sequence. It pairs adjacent
 * streams into two-way merges, layer by layer, until a single stream remains; no element is read
 * until the result is enumerated.
 */
namespace TORLARIA.Core.MidiX.Import.Kiva;

internal static class TimedMerger<T>
{
    /// <summary>Merges already sorted streams without holding all events at once.</summary>
    public static IEnumerable<T> MergeMany(
        IEnumerable<T>[] streams,
        IComparer<T> comparer)
    {
        if (streams.Length == 0)
        {
            return [];
        }

        // Five streams become 3, then 2, then 1, so each element passes through about log2(n)
        // comparisons.
        var layer = new List<IEnumerable<T>>(streams);
        while (layer.Count > 1)
        {
            var next = new List<IEnumerable<T>>((layer.Count + 1) / 2);
            for (var index = 0; index < layer.Count; index += 2)
            {
                next.Add(index + 1 < layer.Count
                    ? Merge(layer[index], layer[index + 1], comparer)
                    : layer[index]);
            }
            layer = next;
        }

        return layer[0];
    }

    private static IEnumerable<T> Merge(
        IEnumerable<T> first,
        IEnumerable<T> second,
        IComparer<T> comparer)
    {
        using var left = first.GetEnumerator();
        using var right = second.GetEnumerator();
        var hasLeft = left.MoveNext();
        var hasRight = right.MoveNext();

        while (hasLeft || hasRight)
        {
            // On ties the left element goes first, and left subtrees always hold lower stream
            // indices, so equal elements keep their input-stream order.
            if (hasLeft && (!hasRight || comparer.Compare(left.Current, right.Current) <= 0))
            {
                yield return left.Current;
                hasLeft = left.MoveNext();
            }
            else
            {
                yield return right.Current;
                hasRight = right.MoveNext();
            }
        }
    }
}
