using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Avalonia.Controls.Documents.Serialization.Snapshot;

/// <summary>
/// The child nodes of a <see cref="SnapshotNode"/>: the first <see cref="Count"/> entries of an array.
/// </summary>
/// <remarks>
/// The array is used as given, without a copy, so a builder can hand over its growing buffer
/// whose tail is unused.
/// </remarks>
[PublicAPI]
public readonly struct SnapshotNodeChildren : IReadOnlyList<SnapshotNode>
{
    private readonly SnapshotNode[]? _nodes;
    private readonly int _count;

    /// <summary>
    /// Initializes a new instance of <see cref="SnapshotNodeChildren"/>.
    /// </summary>
    /// <param name="nodes">The array holding the children in document order.</param>
    /// <param name="count">How many entries of <paramref name="nodes"/>, from the first, are children.</param>
    public SnapshotNodeChildren(SnapshotNode[] nodes, int count)
    {
        _nodes = nodes;
        _count = count;
    }

    /// <summary>
    /// Gets the number of children.
    /// </summary>
    public int Count => _count;

    /// <summary>
    /// Gets the child at the given index.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is not below <see cref="Count"/>.</exception>
    public SnapshotNode this[int index]
    {
        get
        {
            // The array may be longer than the count, so its own bounds check is not enough.
            if ((uint)index >= (uint)_count)
                throw new ArgumentOutOfRangeException(nameof(index), index, "The index must be below Count.");
            return _nodes![index];
        }
    }

    /// <summary>
    /// Returns an enumerator over the children that does not allocate.
    /// </summary>
    public Enumerator GetEnumerator() => new(this);

    IEnumerator<SnapshotNode> IEnumerable<SnapshotNode>.GetEnumerator() => GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Enumerates the children of a <see cref="SnapshotNodeChildren"/>.
    /// </summary>
    public struct Enumerator : IEnumerator<SnapshotNode>
    {
        private readonly SnapshotNodeChildren _children;
        private int _index;

        internal Enumerator(SnapshotNodeChildren children)
        {
            _children = children;
            _index = -1;
        }

        /// <summary>
        /// Gets the current child.
        /// </summary>
        public readonly SnapshotNode Current => _children._nodes![_index];

        readonly object IEnumerator.Current => Current;

        /// <summary>
        /// Advances to the next child.
        /// </summary>
        public bool MoveNext() => ++_index < _children._count;

        /// <summary>
        /// Goes back to before the first child.
        /// </summary>
        public void Reset() => _index = -1;

        /// <inheritdoc />
        public readonly void Dispose()
        {
        }
    }
}
