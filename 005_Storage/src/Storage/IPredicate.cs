using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Evaluates a condition on an item
    /// </summary>
    public interface IPredicate<T>
    {
        /// <summary>
        /// Inside this namespace, Predicate&lt;T&gt; names the local delegate, not
        /// System.Predicate&lt;T&gt;. A file that imports both namespaces sees the name as
        /// ambiguous.
        /// </summary>
        bool Evaluate(T item);
    }

    /// <summary>
    /// Delegate that evaluates a condition on an argument
    /// </summary>
    public delegate bool Predicate<T>(T arg);
}
