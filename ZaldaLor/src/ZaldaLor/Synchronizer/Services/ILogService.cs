/*
 * Declares reading log lines and reading or setting the minimum log4net Level. The setter takes
 * the level as a string.
 */
using log4net.Core;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ILogService
    {
        IEnumerable<string> GetLog();
        Level GetMinLogLevel();
        void SetMinLogLevel(string level);
        IEnumerable<Level> GetAllLogLevels();
    }
}
