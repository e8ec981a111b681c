/*
 * Keeps, per lane, a segment tree of the highest layer painted over each bin. Reset sizes and
 * clears storage, Paint marks half-open ranges in logarithmic node updates without pushing down,
 * and ResolveLane pushes the maxima to the leaves and returns one value per bin, 0 where nothing
 * was painted.
 */
namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>Reusable per-lane segment trees that keep the highest layer painted over each bin.</summary>
internal sealed class SynthesiaNeonLayerBins
{
    /// <summary>
    /// Each lane owns 2 × _leaves slots: node 1 is the root and leaves start at _leaves.
    /// </summary>
    private ulong[] _tree = [];
    private int _bins;
    private int _leaves;
    private int _lanes;

    internal void Reset(int lanes, int bins)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(lanes);
        ArgumentOutOfRangeException.ThrowIfLessThan(bins, 1);
        _lanes = lanes;
        _bins = bins;
        _leaves = 1;
        while (_leaves < bins) _leaves = checked(_leaves * 2);
        int needed = checked(lanes * _leaves * 2);
        if (_tree.Length < needed) _tree = new ulong[needed];
        else Array.Clear(_tree, 0, needed);
    }

    internal void Paint(int lane, int start, int end, ulong layer)
    {
        if ((uint)lane >= (uint)_lanes || start < 0 || end > _bins || start > end) throw new ArgumentOutOfRangeException(nameof(lane));
        int root = lane * _leaves * 2;
        // Example with 4 leaves, start 1 and end 3: node 5 and node 6 are marked, then both bounds
        // reach 3 and the loop stops.
        for (int left = _leaves + start, right = _leaves + end; left < right; left /= 2, right /= 2)
        {
            if ((left & 1) != 0) { _tree[root + left] = Math.Max(_tree[root + left], layer); left++; }
            if ((right & 1) != 0) { --right; _tree[root + right] = Math.Max(_tree[root + right], layer); }
        }
    }

    internal ReadOnlySpan<ulong> ResolveLane(int lane)
    {
        if ((uint)lane >= (uint)_lanes) throw new ArgumentOutOfRangeException(nameof(lane));
        int root = lane * _leaves * 2;
        // Index order handles parents before their children, and repeating this is harmless
        // because max is idempotent.
        for (int node = 1; node < _leaves; node++)
        {
            ulong value = _tree[root + node];
            int child = root + node * 2;
            _tree[child] = Math.Max(_tree[child], value);
            _tree[child + 1] = Math.Max(_tree[child + 1], value);
        }
        return _tree.AsSpan(root + _leaves, _bins);
    }
}
