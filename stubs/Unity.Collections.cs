// Stand-in for Unity.Collections, Unity's native containers, which can't be had outside Unity:
// a managed array in place of native memory, with only the members the scripts and the tests call.
namespace Unity.Collections
{
    /// <summary>
    /// Only Temp here; Unity's Allocator has more values.
    /// </summary>
    public enum Allocator
    {
        Temp
    }

    public struct NativeArray<T> where T : struct
    {
        T[] array;

        public NativeArray(T[] array, Allocator allocator)
        {
            this.array = (T[])array.Clone();
        }

        public T[] ToArray() => (T[])array.Clone();

        public void Dispose() => array = null;
    }
}
