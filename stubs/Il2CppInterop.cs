// Stand-in for Il2CppInterop's array of engine objects: a plain wrapper of a managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : class
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items)
        {
            _items = items;
        }

        public int Length => _items.Length;

        public T this[int index] => _items[index];
    }
}
