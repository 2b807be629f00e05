/*
 * Carries every unique identifier that matched when a single result was expected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Exceptions
{
    public class MultipleResultException : ApplicationException
	{
        public IReadOnlyCollection<string> AllUniqueIdentifiers { get; }

        public MultipleResultException(string message, IEnumerable<string> allUniqueIdentifiers)
            : base(message)
        {
            // ToArray takes a snapshot of the identifiers, so later changes to a lazy or mutable
            // source do not alter the exception.
            AllUniqueIdentifiers = allUniqueIdentifiers.ToArray();
        }
     }
}
