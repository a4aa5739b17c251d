/*
 * Lets callers build an EnumerableIList<T> from an IList<T> without naming T.
 */
namespace System.Collections.Generic.Enumerable
{
    public static class EnumerableIList
    {
        public static EnumerableIList<T> Create<T>(IList<T> list) => new EnumerableIList<T>(list);
    }
}
