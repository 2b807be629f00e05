/*
 * Adds IsNull to any value; it is true only for null.
 */
namespace ZaldaLor.Synchronizer.Extensions
{
    public static class ObjectExtension
    {
        public static bool IsNull(this object value)
        {
            return value == null;
        }
    }
}
