/*
 * ApplicationException that carries only a caller-supplied message and has no inner-exception
 * constructor.
 */
using System;
namespace ZaldaLor.Synchronizer.Exceptions
{
	public class IdentityNotFoundException : ApplicationException
    {
        public IdentityNotFoundException(string message)
            : base(message)
        {
        }
     }
}
