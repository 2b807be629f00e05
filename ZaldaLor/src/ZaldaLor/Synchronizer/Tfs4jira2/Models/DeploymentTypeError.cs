/*
 * Carries a failure reason as a fixed numeric code plus a free-text message. Both are set once in
 * the constructor and exposed read-only.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Models
{
    public class DeploymentTypeError
    {
        public enum ErrorCodes
        {
            InvalidUri = 1,
            NotReachableUrl = 2,
            WrongServer = 3,
            UnexpectedError = 4
        }

        public ErrorCodes ErrorCode { get; }
        public string ErrorMessage { get; }

        public DeploymentTypeError(ErrorCodes code, string message)
        {
            this.ErrorCode = code;
            this.ErrorMessage = message;
        }
    }
}
