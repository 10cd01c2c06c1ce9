/*
 * Writes timestamped lines to one log file per day in a logfiles folder next to the executing
 * assembly, and deletes older files from that folder. All four methods take the same static lock.
 * CreateLogFile builds today's path, and LogMessage and LogInitMessage append to that file.
 * PurgeLogFiles calls LogMessage while it still holds the lock, which works because Monitor locks
 * are reentrant on the same thread.
 */
using System;
using System.IO;
using System.Reflection;

namespace DrameMex.ICVTnsClient
{
	internal static class LogWriter
	{
		private static string LOGDIR = "/logfiles";
		private static string LOGFILENAME = "ICVTnsClientLog";

        private static string lockObject = string.Empty;

		/// <summary>
		/// The filePath argument is overwritten with the assembly's directory, so every caller gets
		/// the same folder whatever it passes. An error while creating the folder is ignored here.
		/// </summary>
		private static string CreateLogFile(string filePath)
		{
			string strLogPath;
			System.IO.DirectoryInfo dirInfo;
			string fileName;
			string logFilePath;

            lock (lockObject)
            {
                filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                strLogPath = filePath + LOGDIR;
                dirInfo = new System.IO.DirectoryInfo(strLogPath);
                if (!dirInfo.Exists)
                {
                    try
                    {
                        dirInfo.Create();
                        dirInfo.Refresh();
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // The name is the prefix, an underscore and today's date as a four-digit year,
                // two-digit month and two-digit day. All writes on one day share a file, and
                // PurgeLogFiles finds these files with the pattern prefix*.log.
                fileName = LOGFILENAME + "_" + System.DateTime.Today.Year.ToString("0000") + "-" + System.DateTime.Today.Month.ToString("00") + "-" + System.DateTime.Today.Day.ToString("00") + ".log";
                logFilePath = System.IO.Path.Combine(strLogPath, fileName);
            }

			return logFilePath;
		}

		/// <summary>
		/// FileMode.Append creates the file if it is absent and writes at its end. Each call adds
		/// one line shaped as "[short date long time] message". A write error is caught, and
		/// closing the writer also closes the stream.
		/// </summary>
		internal static void LogMessage(string buildPath, string logMessage)
		{

            lock(lockObject)
            {
				string logFilePath = CreateLogFile(buildPath);

				//Log File
				System.IO.StreamWriter srLog = null;
				System.IO.FileStream stream = new System.IO.FileStream(logFilePath, System.IO.FileMode.Append);
				System.IO.FileInfo fLog = new System.IO.FileInfo(logFilePath);

				srLog = new System.IO.StreamWriter(stream);
				if (srLog != null)
				{
					try
					{
						srLog.Write("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] ");
						srLog.Write(logMessage);
						srLog.WriteLine();
						srLog.Close();
						fLog.Refresh();
					}
					catch(System.Exception)
					{
						srLog.Close();
						fLog.Refresh();
					}
				}
			}
		}

		/// <summary>
		/// Writes two blank lines, a fixed banner and a dashed rule, which marks the start of a new
		/// request in the daily file.
		/// </summary>
		internal static void LogInitMessage(string buildPath)
		{
			lock(lockObject)
			{
				string logFilePath = CreateLogFile(buildPath);

				string strCommentLine = string.Empty;

				//Log File Created, write init message
				System.IO.StreamWriter srLog = null;
				System.IO.FileStream stream = new System.IO.FileStream(logFilePath, System.IO.FileMode.Append);
				System.IO.FileInfo fLog = new System.IO.FileInfo(logFilePath);

				srLog = new System.IO.StreamWriter(stream);
				if (srLog != null)
				{
					try
					{
						srLog.WriteLine();
						srLog.WriteLine();
						strCommentLine =  "ICVERIFY Tns Client Version 1.0.0.0";
						srLog.WriteLine(strCommentLine);
						strCommentLine =  "-----------------------------------------------------";
						srLog.WriteLine(strCommentLine);
						srLog.Close();
						fLog.Refresh();

					}
					catch(System.Exception)
					{
						srLog.Close();
						fLog.Refresh();
					}
				}
			}
		}

        /// <summary>
        /// logFileMaxDays comes from configuration as text. A null, empty or non-numeric value logs
        /// two errors and deletes nothing, and zero or a negative count turns purging off.
        /// </summary>
        internal static void PurgeLogFiles(string buildPath, string logFileMaxDays)
        {
            int intDaysCount;
            lock (lockObject)
            {
                intDaysCount = int.MinValue;
                LogMessage(buildPath, "Purging Log Files ... Log Retention Period: " + logFileMaxDays + " days.");
                if (String.IsNullOrEmpty(logFileMaxDays) || !Int32.TryParse(logFileMaxDays, out intDaysCount))
                {
                    LogMessage(buildPath, "Error: Invalid value configured for 'LogMaxDays' in configuration file");
                    LogMessage(buildPath, "Error: Log Files not purged.");
                    return;
                }


                if (intDaysCount > 0)
                {
                    // The search folder is buildPath plus the log folder, so buildPath must be the
                    // directory CreateLogFile uses. The pattern also matches today's file, which
                    // is kept because its age is zero.
                    string[] arrFileNames = Directory.GetFiles(buildPath + LOGDIR, LOGFILENAME + "*.log");
                    if (arrFileNames.Length > 0)
                    {
                        DateTime CreationTime = DateTime.MinValue;
                        TimeSpan FileAge = TimeSpan.MinValue;
                        foreach (string CurrentFile in arrFileNames)
                        {
                            if (File.Exists(CurrentFile))
                            {
                                CreationTime= File.GetCreationTime(CurrentFile);
                                // Age counts whole calendar days and ignores the time of day. With
                                // intDaysCount 7, a file created eight days ago has age 8 and is
                                // deleted, while a file created seven days ago is kept.
                                FileAge = DateTime.Today.Subtract(CreationTime.Date);

                                if (FileAge.Days > intDaysCount)
                                {
                                    File.Delete(CurrentFile);
                                }
                            }
                        }
                        // This line is logged whenever any matching file exists, even if none was
                        // old enough to delete.
                        LogMessage(buildPath, "Log Files purged successfully. ");
                    }
                    else
                    {
                        LogMessage(buildPath, "No Log Files purged.");
                    }
                }
                else
                {
                    LogMessage(buildPath, "No Log Files purged.");
                }
            }//lock 
        }

	}
}
