/*
 * Parameterless ApplicationException with no message of its own; only its type distinguishes it.
 */
using System;
namespace ZaldaLor.Synchronizer.Exceptions
{
    public class SynchronizationWithoutFiltersStoppedException : ApplicationException
    {
        public SynchronizationWithoutFiltersStoppedException()
        {
        }
    }
}
