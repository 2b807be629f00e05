/*
 * A field whose value is always null. It accepts only a null TFS value, so any string, even an
 * empty one, is rejected.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    public class NullField : IField
    {
        public bool Allows(string tfsValue)
        {
            return tfsValue == null;
        }

        public NullField(string name)
        {
            this.ReferenceName = name;
        }

        public string ReferenceName { get; }

        public object Value => null;
        
    }
}
