using System;

namespace ZaldaLor.Synchronizer.Utils
{
    public class ExceptionUtil
    {
        public static Exception GetInnerException(Exception exception)
        {
            var finalException = exception;
            var innerException = exception;

            while (innerException != null)
            {
                finalException = innerException;
                innerException = finalException.InnerException;
            }

            return finalException;
        }
    }
}
