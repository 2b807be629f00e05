/*
 * Exception type that can only be created with a message.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Exceptions
{
    public class ValidationException : System.Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }
}
