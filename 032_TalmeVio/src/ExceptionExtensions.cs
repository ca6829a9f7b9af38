/*
 * Defines a cancellation exception and a recursive search for the first exception of a type that
 * passes an optional predicate. The search walks the InnerException chain and fans out over every
 * inner of an AggregateException.
 */
namespace TalmeVio
{
    using System;

    public class UserCancelledOperationException : ApplicationException
    {
        public UserCancelledOperationException()
        {
        }

        public UserCancelledOperationException(string message)
            : base(message)
        {
        }

        public UserCancelledOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    
    public static class ExceptionExtensions
    {
        public static T FindException<T>(this Exception ex, Predicate<T> checkException = null)
            where T : Exception
        {
            if (ex == null)
                return null;

            // The exception itself is checked before its inners, so an outer match wins. A match
            // rejected by the predicate still has its inners searched.
            if (ex is T tEx)
            {
                if (checkException is null || checkException(tEx))
                    return tEx;
            }

            // An AggregateException's InnerException is only its first inner, so the full
            // InnerExceptions list is searched depth-first in order.
            if (ex is AggregateException e)
            {
                // If this is an aggregate, go through all inner exceptions looking for the specific type
                foreach (Exception inner in e.InnerExceptions)
                {
                    T found = FindException<T>(inner, checkException);
                    if (found != null)
                        return found;
                }
            }
            else
            {
                // Keep going until we find the type or we run out of inner exceptions
                T found = FindException<T>(ex.InnerException, checkException);
                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
