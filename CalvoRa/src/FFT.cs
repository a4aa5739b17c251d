/*
 * Two index-ordered types that sort ascending by their 16-bit Index.
 */
using System;

internal class IndexBase : IComparable<IndexBase>
{
    internal Int16 Index;

    public int CompareTo(IndexBase other)
    {
        // Int16 operands are promoted to int, so the difference cannot overflow.
        return Index - other.Index;
    }
}

internal struct IndexItem : IComparable<IndexItem>
{
    int pointer;
    internal Int16 Index;
    internal int IndexPointer
    {
        get => pointer;
        set => pointer = value;
    }

    public int CompareTo(IndexItem other)
    {
        return Index - other.Index;
    }
}
