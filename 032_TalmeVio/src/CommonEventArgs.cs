/*
 * Event argument types. One carries a read-only payload set at construction. One has a settable
 * Value that a handler can fill for the raiser to read. The third has both.
 */
namespace TalmeVio
{
    using System;

    public class EventArgs<T> : EventArgs
    {
        // Constructor.
        public EventArgs(T data)
        {
            Data = data;
        }

        // Properties.
        public T Data { get; private set; }
    }

    public class EventArgsWithReturnValue<TReturn> : EventArgs
    {
        public TReturn Value { get; set; }
    }

    public class EventArgsWithReturnValue<TData, TReturn> : EventArgs
    {
        public EventArgsWithReturnValue(TData data)
        {
            Data = data;
        }

        public TData Data { get; private set; }

        public TReturn Value { get; set; }
    }

}
