/*
 * Exception that carries only a message supplied by the caller, with no inner exception.
 */
using System;

namespace ZaldaLor.Synchronizer.MarkupConverter
{
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message) : base(message)
        {
        }
    }
}
