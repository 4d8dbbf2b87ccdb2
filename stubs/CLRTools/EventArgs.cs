// Stand-in for the CLRTools library (not available): event data carrying one value.
namespace CLRTools
{
    /// <summary>Immutable event data holding a single value.</summary>
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
