// Stand-in for Mechanical3 (outside library, not served): Mechanical3.DataStores.IStringConverter<T>.
namespace Mechanical3.DataStores
{
    /// <summary>
    /// Converts values of type <typeparamref name="T"/> to and from text.
    /// </summary>
    public interface IStringConverter<T>
    {
        string ToString(T obj);

        bool TryParse(string str, out T obj);
    }
}
