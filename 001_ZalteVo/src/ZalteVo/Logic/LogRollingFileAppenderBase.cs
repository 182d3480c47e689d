using log4net;
using log4net.Appender;
using nsoftware.IPWorks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZalteVo
{
    /// <summary>
    /// This is a base class for implementing the RollingFileAppender.
    /// </summary>
    public abstract class LogRollingFileAppenderBase : RollingFileAppender
    {
        // **************************************************
        #region Abstract methods not yet defined at this level
        /// <summary>
        /// Used to gather the product name for the header in the log file.
        /// </summary>
        /// <returns>The product name string</returns>
        protected abstract string L100_GetProductName();

        /// <summary>
        /// Used to gather the product version number for the header in the log file.
        /// </summary>
        /// <returns>The product version number string</returns>
        protected abstract string L110_GetProductVersion();

        /// <summary>
        /// Gets the reference to the log interface being used.
        /// </summary>
        /// <returns>The log interface</returns>
        protected abstract ILog L130_GetLogInterface();
        #endregion

        // **************************************************
        #region Protected methods
        /// <summary>
        /// Replaces the setting in the base class.
        /// </summary>
        /// <param name="fileName">The name of the file</param>
        /// <param name="append">Whether to append or overwrite.</param>
        protected override void OpenFile(string fileName, bool append)
        {
            // Initialization
            fileName = fileName.ToUpper(); // Ensure we are using upper case

            // GetNextOutputFileName gives the name the base class will actually open, which can
            // differ from fileName (for example by a date suffix). The existence and size checks
            // therefore look at that file.
            var fileInfo = new FileInfo(GetNextOutputFileName(fileName)); // The file that the base class opens

            // Headers are written only to a new, empty or overwritten file, so appending never
            // puts a second header block in the middle of a file.
            if (!append || !fileInfo.Exists || (0 == fileInfo.Length)) // We are resetting or creating a log file
            {
                // Initialization
                var folderPath = Path.GetDirectoryName(fileName);

                // Ensure folder to house log file has been created
                if (!Directory.Exists(folderPath))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(folderPath);
                }

                // Add headers to this log file.
                var headers = L150_GetLogHeaders(this.L100_GetProductName(), this.L110_GetProductVersion(), this.L120_IsServiceCode());
                // Writing the headers replaces any earlier content. base.OpenFile is then always
                // told to append so it keeps them, even when append was false.
                System.IO.File.WriteAllLines(fileInfo.FullName, headers);
            }

            // Prepare the file for logging
            base.OpenFile(fileName, true);
        }

        /// <summary>
        /// Gets whether the business logic is running in a service context
        /// </summary>
        /// <returns>True if this is a service</returns>
        protected virtual bool L120_IsServiceCode()
        {
            // Derived appenders return true to title the file "Service Log File".
            return false;
        }

        /// <summary>
        /// Called to prepare the log directory.
        /// </summary>
        /// <returns>True for success.</returns>
        public static bool L140_PrepareLogDirectory()
        {
            // Creates a LOGS folder beside the executing assembly. Errors go to the console and
            // false is returned.
            bool bReturn = false; // Assume failure

            try
            {
                // Take the path of the assembly, add the Logs folder to it
                var logDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\LOGS";

                // If it doesn't exist, make it
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                bReturn = true; // Success
            }
            catch (Exception e)
            {
                Console.Write($"\r\n {e.Message}");
            }
            return bReturn;
        }

        /// <summary>
        /// Generates the contents to include in the log file header.
        /// 
        /// Each string in the returned array is considered to be a new line.
        /// </summary>
        /// <param name="IN_sProduct">The product name</param>
        /// <param name="IN_sVersion">The product version</param>
        /// <param name="IN_bService">True if this logging is done in a service</param>
        /// <returns>A string array of lines to include in the log file</returns>
        public virtual string[] L150_GetLogHeaders(string IN_sProduct, string IN_sVersion, bool IN_bService)
        {
            // Initialization
            string frameworkVersion;
            
            var lstHeaders = new List<string> {
                "",
                "Copyright (c) 2022 Pelvatra Software",
                "",
                @"This product is protected by one or more of the following U.S. Patents:",
                "",
                "511346, 511167, 530335, 562836, 562835 562837, 543551, 553630,",
                "553629, 553628, 553627, 553626, 553143, 553142, 553144, 553631,",
                "553636, 553635, 553637, 6483813, 511346, 511167.", 
                "",
                "Pelvatra Technical Support can be reached at Support@Pelvatra.example",
                "",
                "",
                $"********************************************************************************",
                "",
            };

            lstHeaders.Insert(0, $"{IN_sProduct} {IN_sVersion} {(IN_bService ? "Service Log File" : "Log File")}");

            // Append info about this environment
            lstHeaders.Add("*---------------------------- Platform Information ----------------------------*");
            lstHeaders.Add("");
            lstHeaders.Add($@"Machine Name:............. {Environment.MachineName}");
            lstHeaders.Add($@"OS Version:............... {Environment.OSVersion.VersionString}");
            lstHeaders.Add($@"Application Type:......... {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}");
            lstHeaders.Add($@"Processor Core Count:..... {Environment.ProcessorCount}");
            lstHeaders.Add($@"Time Zone:................ {TimeZoneInfo.Local.DisplayName}");
            if (TimeZoneInfo.Local.SupportsDaylightSavingTime)
            {
                lstHeaders.Add($@"Daylight Saving Time:..... {(TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now) ? "Yes" : "No")}");
            }

            // Determine the .NET Framework Version
            frameworkVersion = Assembly.GetExecutingAssembly().GetReferencedAssemblies().Where(x => x.Name == "System.Core").First().Version.ToString();
            // This is the version of the System.Core reference this assembly was built against,
            // not necessarily the runtime's. First throws if there is no such reference, and
            // OpenFile does not catch it.
            lstHeaders.Add($@".NET Framework Version:... {frameworkVersion}");

            // Add ending row
            lstHeaders.Add("");
            lstHeaders.Add("********************************************************************************");
            lstHeaders.Add("");
            lstHeaders.Add("");

            return lstHeaders.ToArray();
        }

        /// <summary>
        /// Gets a path and file name for the log archive file.
        /// The format of the path and file will be {LogFileNameWithoutExtension}_{DD_MMM_YYYY}_[1...n].zip
        /// The number at the end is one more than the highest number already in use.
        /// </summary>
        /// <param name="IN_sPath">The path where the log archive file will go</param>
        /// <param name="IN_sFilename">The name of the log file.</param>
        /// <param name="IN_objLog">The reference to the log interface.</param>
        /// <returns>The path and filename of the log archive file.</returns>
        private static string L160_GetLogArcPath(string IN_sPath, string IN_sFilename, ILog IN_objLog)
        {
            try
            {
                // Initialization
                DateTime dtNow;
                var sFilenameNoExt = Path.GetFileNameWithoutExtension(IN_sFilename);
                var sExtension = Path.GetExtension(IN_sFilename);
                
                dtNow = DateTime.Now;
                // The date uses the current culture's month abbreviation, upper-cased. "APP.LOG"
                // gives "APP_dd_MMM_yyyy_" with today's date filled in.
                string sBaseFilename = $"{sFilenameNoExt}_{dtNow.ToString("dd_MMM_yyyy").ToUpper()}_";

                // Locate any other matching files with find files
                var matchingFiles = Directory.GetFiles(IN_sPath, $"{sBaseFilename}*.zip");
                int iStartIndex = 0;
                foreach (var matchingFile in matchingFiles)
                {
                    var number = Path.GetFileNameWithoutExtension(matchingFile).Substring(sBaseFilename.Length);
                    try
                    {
                        // Existing "_1.zip" and "_3.zip" give 4; with no match the result is 1.
                        var iNumber = Convert.ToInt32(number);
                        if (iStartIndex < iNumber)
                        {
                            iStartIndex = iNumber;
                        }
                    }
                    catch (Exception)
                    {
                        // Consume, because this will happen if there is some date-like log name in the log folder like abcde_15_Apr_2021.zip
                    }
                }
                iStartIndex++; // Increment by one

                return $@"{IN_sPath}\{sBaseFilename}{iStartIndex}.zip";
            }
            catch (Exception e)
            {
                IN_objLog.FatalFormat("Exception Trace: {0}", e.StackTrace);
                // Callers get null on any failure, such as a missing folder.
                return null; // Failure
            }
        }
        #endregion
    }
    // **************************************************
}
