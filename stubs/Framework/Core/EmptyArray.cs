// Replacement for the maker's library (Util): one shared empty array per element type.
namespace Util
{
    public static class EmptyArray<T>
    {
        public static readonly T[] Value = new T[0];
    }
}
