/*
 * Rolling file appender that also copies each event, formatted by its own layout, into the static
 * LogService's in-memory list and warning buffer before writing it to file as usual. LogService
 * must be assigned from outside, and until then events go only to file.
 */
using log4net.Appender;
using log4net.Core;
using System.IO;

namespace ZaldaLor.Synchronizer.Services
{
    public class LogServiceAppender : RollingFileAppender
    {
        public static LogService LogService { private get; set; }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (LogService != null)
            {
                var stringWriter = new StringWriter();
                this.Layout.Format(stringWriter, loggingEvent);
                LogService.Add(stringWriter.ToString());
                LogService.AddLogingEventToLogsBuffer(loggingEvent, stringWriter.ToString());
            }

            base.Append(loggingEvent);
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            foreach (var singleEvent in loggingEvents)
            {
                Append(singleEvent);
            }

            base.Append(loggingEvents);
        }
    }
}
