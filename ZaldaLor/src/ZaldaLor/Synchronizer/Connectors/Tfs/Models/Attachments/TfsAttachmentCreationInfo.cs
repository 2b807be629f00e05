/*
 * Immutable value that carries a file path, a name and a size in bytes for an attachment to be
 * created.
 */
namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models.Attachments
{
    public struct TfsAttachmentCreationInfo
    {
        public string Path { get; }
        public string Name { get; }
        public long SizeInBytes { get; }
        

        public TfsAttachmentCreationInfo(string filePath, string name, long sizeInBytes)
        {
            Path = filePath;
            Name = name;
            SizeInBytes = sizeInBytes;
        }
    }
}
