/*
 * Exception that can carry the field mapping it concerns; the one-argument constructor leaves
 * Mapping null.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Exceptions
{
    public class MappingException : System.Exception
    {
        public FieldMapping Mapping { get; }

        public MappingException(string text) : base(text)
        {
        }

        public MappingException(string text, FieldMapping mapping) : base(text)
        {
            Mapping = mapping;
        }
    }
}
