/*
 * Keeps a bounded in-memory list of formatted log lines, passes events of WARN level or higher to
 * a shared LoggingEventsBuffer, and reads and rewrites the levelMin filter in the log4net XML
 * config file. LogServiceAppender feeds it by formatting each event and passing it to Add and
 * AddLogingEventToLogsBuffer. The entry list is guarded by a lock on the instance, and GetLog
 * hands out a copy. Level changes are limited to DEBUG and INFO: GetAllLogLevels supplies that
 * set, SetMinLogLevel checks against it, and SaveMinLogLevel writes the file.
 */
using log4net;
using log4net.Core;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace ZaldaLor.Synchronizer.Services
{
    public class LogService : ILogService
    {
        private readonly IConfigService _configService;
        private static readonly ILog Log = LogManager.GetLogger(typeof(LogService));

        /// <summary>
        /// Formatted log lines, oldest first, trimmed from the front in Add.
        /// </summary>
        private readonly List<string> _entries;
        private readonly LoggingEventsBuffer loggingEventsBuffer;

        public LogService(IConfigService configService, LoggingEventsBuffer loggingEventsBuffer)
        {
            this.loggingEventsBuffer = loggingEventsBuffer ?? throw new ArgumentNullException(nameof(loggingEventsBuffer));
            _configService = configService;
            _entries = new List<string>();
        }

        public IEnumerable<string> GetLog()
        {
            lock (this)
            {
                // A copy is taken under the lock so callers can enumerate it while Add keeps
                // changing _entries.
                var list = new List<string>(_entries.Count);
                list.AddRange(_entries);
                return list;
            }
        }

        public void Add(string txt)
        {
            // The cap is read from config on every call, with 100 passed as the default, so a
            // changed setting applies from the next entry.
            var logSize = _configService.Get("logSize", 100);
            lock (this)
            {
                // Drops the oldest entries beyond the cap before appending, e.g. with logSize 100
                // and 103 entries, shift is 3 and the first three are removed.
                var shift = _entries.Count - logSize;
                if (shift > 0)
                {
                    _entries.RemoveRange(0, shift);
                }

                _entries.Add(txt);
            }
        }

        public Level GetMinLogLevel()
        {
            string minLogLevel = this.ReadMinLogLevel();
            // Gives null when the file has no levelMin value or names a level outside
            // GetAllLogLevels, i.e. anything but DEBUG or INFO.
            Level currentLevel = this.GetAllLogLevels().FirstOrDefault(level => string.Equals(level.Name, minLogLevel));

            return currentLevel;
        }

        public void SetMinLogLevel(string level)
        {
            // The name match is exact and case-sensitive, so "debug" is rejected as not available.
            Level selectedLevel = this.GetAllLogLevels().FirstOrDefault(l => string.Equals(l.Name, level));

            if (selectedLevel == null)
            {
                throw new ArgumentException($"Level {level} not available");
            }

            if (!(selectedLevel.Name.Equals(Level.Debug.Name) || selectedLevel.Name.Equals(Level.Info.Name)))
            {
                throw new ArgumentException($"Only DEBUG and INFO log levels are supported");
            }

            this.SaveMinLogLevel(selectedLevel);
        }

        public IEnumerable<Level> GetAllLogLevels()
        {
            List<Level> levels = LogManager.GetRepository()
                .LevelMap.AllLevels.Cast<Level>()
                .Where(level => level.Value > 0 && (level.Name.Equals(Level.Debug.Name) || level.Name.Equals(Level.Info.Name)))
                .ToList();

            // Sorts ascending by numeric value, so DEBUG comes before INFO.
            levels.Sort((l, r) => l.Value - r.Value);

            return levels;
        }

        public void AddLogingEventToLogsBuffer(LoggingEvent loggingEvent, string message)
        {
            if (loggingEventsBuffer == null)
            {
                return;
            }

            // Only WARN and higher reach the buffer, while lower levels still reach the in-memory
            // list through Add.
            if (loggingEvent.Level < Level.Warn)
            {
                return;
            }

            var loggingEventsBunch = new Tfs4jira2.Models.LoggingEventsBunch(loggingEvent, message);

            this.loggingEventsBuffer.AddLoggingEvent(loggingEventsBunch);
        }
        
        private string GetLogConfigFile()
        {
            string logconfigfileName = "config.Release.log4net";
            // When DataDirectory is unset, the null-conditional yields null and the concatenation
            // treats it as empty, giving a root-relative path.
            return AppDomain.CurrentDomain.GetData("DataDirectory")?.ToString() + @"\" + logconfigfileName;
        }

        private string ReadMinLogLevel()
        {
            var xmldoc = new XmlDocument();
            xmldoc.Load(this.GetLogConfigFile());

            // Takes the value attribute of the first levelMin filter under any appender that has
            // one, or null if none does.
            string levelMinValue = xmldoc.SelectNodes("/log4net/appender/filter/levelMin")
                .Cast<XmlNode>()
                .Where(node => node != null && node.Attributes != null)
                .Select(node => node.Attributes["value"])
                .Where(attr => attr != null)
                .Select(attr => attr.Value)
                .FirstOrDefault();

            return levelMinValue;
        }

        private void SaveMinLogLevel(Level level)
        {
            var xmldoc = new XmlDocument();
            string xmlPath = this.GetLogConfigFile();
            xmldoc.Load(xmlPath);

            var levelMinNodes = xmldoc.SelectNodes("/log4net/appender/filter/levelMin").Cast<XmlNode>();

            // Only the first levelMin node is changed: the loop breaks after updating it, and if
            // that node has no attributes it throws instead.
            foreach (XmlNode node in levelMinNodes)
            {
                if (node.Attributes != null)
                {
                    var attr = node.Attributes["value"];
                    if (attr != null)
                    {
                        attr.Value = level.Name;
                    }
                    else
                    {
                        var attrValue = xmldoc.CreateAttribute("value");
                        attrValue.Value = level.Name;
                        node.Attributes.Append(attrValue);
                    }

                    break;
                }
                else
                {
                    string message = $"Somehow your levelMin XML element does not have attributes. Please check your log config file: {xmlPath}";
                    Log.Warn(message);
                    throw new Exception(message);
                }
            }

            // File.Move fails when the destination exists, so any earlier backup is removed first.
            if (System.IO.File.Exists(xmlPath + ".bak"))
            {
                System.IO.File.Delete(xmlPath + ".bak");
            }
            
            // The current file becomes the backup before the edited document is saved under the
            // original name.
            System.IO.File.Move(xmlPath, xmlPath + ".bak");
            xmldoc.Save(xmlPath);
        }
    }
}
