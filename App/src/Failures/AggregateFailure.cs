using System;
using System.Collections.Generic;

namespace Failures
{
    /// <summary>
    /// Groups several exceptions from one operation into a single thrown error.
    /// </summary>
    public class AggregateFailure : Exception
    {
        private readonly List<Exception> inner;

        public AggregateFailure(List<Exception> innerExceptions)
        {
            // Stores the caller's list itself, so later changes to it show here.
            this.inner = innerExceptions;
        }
    }
}
