/*
 * Exception type with the three standard constructors, holding nothing beyond a message and an
 * inner exception.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Exceptions
{
    public class DataException : System.Exception
    {
        public DataException()
        {
        }

        public DataException(string message) : base(message)
        {
        }

        public DataException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
