/*
 * Wraps a decipher failure in an AggregateException with a fixed message that asks for passwords
 * to be updated manually.
 */
using System;
namespace ZaldaLor.Synchronizer.Exceptions
{
    public class PasswordDecodeException : AggregateException
    {
        public PasswordDecodeException(Exception innerException) :
            base("Problem while deciphering password, please update passwords manually", innerException)
        {
        }
    }
}
