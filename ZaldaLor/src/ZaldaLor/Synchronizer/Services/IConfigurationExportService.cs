/*
 * Declares one parameterless method that returns the exported configuration as a Stream.
 */
using System.IO;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IConfigurationExportService
    {
        Stream ExportConfiguration();
    }
}
