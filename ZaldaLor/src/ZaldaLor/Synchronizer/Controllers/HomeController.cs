/*
 * Serves the home and about pages plus authorized JSON and file endpoints for inspecting the
 * service's own logging. The endpoints list log entries, read and change the minimum log level
 * through ILogService, and build a downloadable zip. That zip bundles the exported configuration
 * with every file matching the log pattern in the App_Data log folder. The archive is assembled
 * entirely in memory and returned as a single download.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Web;
using System.Web.Mvc;
using log4net;
using log4net.Core;
using ZaldaLor.Synchronizer.Security;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Controllers
{
    public class HomeController : BaseController
    {
        private readonly ILogService logService;
        private readonly IConfigurationExportService configurationExportService;

        public HomeController(ILogService logService, IConfigurationExportService configurationExportService, IApplicationSettingsService applicationSettingsService)
            : base(applicationSettingsService)
        {
            this.logService = logService;
            this.configurationExportService = configurationExportService ?? throw new ArgumentNullException("configurationExportService");
        }

        /// <summary>
        /// Index and About carry no CustomAuthorize attribute, so they render without it; both
        /// still call SetViewBag before returning the view.
        /// </summary>
        public ActionResult Index()
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            return View();
        }
        
        public ActionResult About()
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            return View();
        }
        
        [CustomAuthorize]
        public JsonResult Log()
        {
            var logEntries = logService.GetLog();
            // Besides the entries, the response carries the physical folder path that MapPath
            // resolves for ~/App_Data/log.
            var result = new { log = logEntries, logPath = HttpContext.Server.MapPath("~/App_Data/log") };
            
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        [CustomAuthorize]
        public ActionResult ExportSupportPackage()
        {
            var output = new MemoryStream();
            // Every entry is placed under this UTC, invariant-culture timestamped name (pattern
            // yyyy-MM-dd-HHmmss), and the same name plus .zip becomes the download name, so the
            // archive extracts into one folder.
            var folderName = "support-files-" + DateTime.UtcNow.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture);

            // leaveOpen is true so that disposing the archive, which finishes writing the zip
            // structure, does not close the MemoryStream returned afterwards.
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                using (var configFile = zip.CreateEntry(folderName + "/configuration.json", CompressionLevel.Fastest).Open())
                {
                    configurationExportService.ExportConfiguration().CopyTo(configFile);
                }

                var logFolder = HttpContext.Server.MapPath("~/App_Data/log/");
                // The pattern *.log* also matches names with text after .log, such as a rolled
                // file named app.log.1.
                var logFiles = Directory.GetFiles(logFolder, "*.log*");

                foreach (var logFile in logFiles)
                {
                    var fileInfo = new FileInfo(logFile);
                    // Each log file is copied to a new temp file and the entry is built from that
                    // copy; the finally block deletes the copy whether or not adding it succeeded.
                    var tempFile = fileInfo.CopyTo(Path.GetTempFileName(), true);

                    try
                    {
                        zip.CreateEntryFromFile(tempFile.FullName, folderName + "/" + fileInfo.Name, CompressionLevel.Fastest);
                    }
                    finally
                    {
                        tempFile.Delete();
                    }
                }
            }

            // Rewind only after the using block has disposed the archive, since the zip is
            // complete only then; without the reset, reading would start at the end and return
            // nothing.
            output.Position = 0;
            var fileName = folderName + ".zip";
            return File(output, "application/zip", fileName);
        }

        [CustomAuthorize]
        public JsonResult SetLogLevel()
        {
            try
            {
                // Whatever SetMinLogLevel throws is reported as success=false, carrying only the
                // exception's Message.
                logService.SetMinLogLevel(Request.Form["level"]);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, message = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        
        [CustomAuthorize]
        public JsonResult GetLogLevel()
        {
            // level is the current minimum and levels the full list of choices, both taken from
            // the log service in one response.
            var result = new { level = logService.GetMinLogLevel(), levels = logService.GetAllLogLevels() };
            
            return Json(result, JsonRequestBehavior.AllowGet);
        }
    }
}
