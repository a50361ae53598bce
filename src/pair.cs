/*
 * A mutable two-field holder whose fields are set in the constructor and stay writable afterwards.
 */
namespace AtsPlugin
{
    class pair<T1, T2>
    {
        public T1 first;
        public T2 second;

        public pair(T1 a, T2 b)
        {
            first = a;
            second = b;
        }
    }
}
