/*
 * Lists the hosting kinds; each EnumMember gives the lowercase text a serializer honouring the
 * attribute writes.
 */
using System.Runtime.Serialization;

namespace ZaldaLor.Synchronizer.Analytics.Enums
{
    public enum HostingType
    {
        [EnumMember(Value = "cloud")]
        Cloud,

        [EnumMember(Value = "server")]
        Server,

        [EnumMember(Value = "datacenter")]
        DataCenter
    }
}
