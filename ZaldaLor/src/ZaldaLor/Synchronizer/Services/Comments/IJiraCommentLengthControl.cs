/*
 * Contract for trimming a comment so that it and its footer fit a length limit.
 */
namespace ZaldaLor.Synchronizer.Services.Comments
{
    public interface IJiraCommentLengthControl
    {
        string CutCommentAndAddInfoIfNeeded(
            string comment, 
            string footer,
            string tfsUrl);
    }
}
