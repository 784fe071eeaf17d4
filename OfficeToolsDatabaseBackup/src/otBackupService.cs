/*
 * Runs as a Windows service that backs up the OfficeToolsPro database, and optionally the Sample
 * database, at the times and on the weekdays in the settings file. A timer ticks about once a
 * minute. Each tick reloads the settings and, when time and weekday match, starts a thread that
 * checks the backup folder, runs SQL BACKUP and, on success, deletes old backup files. Errors from
 * these threads are stored in LastErrorEncountered and raised through ErrorEncountered. Its
 * handler appends them to an XML log in the common application data folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Xml.Linq;
using Office_Tools_Database_Backup.Data;
using Timer = System.Timers.Timer;

namespace Office_Tools_Database_Backup
{
	public partial class otBackupService : ServiceBase
    {
        #region EventHandlers
        /// <summary>
        /// Raised from backup threads, and OnStart attaches the handler that writes the XML log.
        /// Every caller checks for null, so with no handler attached errors are only stored.
        /// </summary>
        public event LogErrorHandler ErrorEncountered;
        public delegate void  LogErrorHandler(Exception error);
        protected delegate bool RunBackupHandler(string server, string backupPath, bool sample, string user, string pass, bool compress);
        
        #region Members
        /// <summary>
        /// Fires first one minute after OnStart enables it, and each Elapsed call then resets the
        /// interval.
        /// </summary>
        private Timer TimeKeeper = new Timer(60000);

        #endregion

        #region Public Variables
        /// <summary>
        /// Most recent error from any backup thread. It is written without locking and replaced by
        /// each new error.
        /// </summary>
        public Exception LastErrorEncountered = null;
        #endregion

        #region Constructor
        /// <summary>
        /// The folder is created here so the settings and log paths below point into an existing
        /// directory.
        /// </summary>
        public otBackupService()
        {
            this.InitializeComponent();
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            DirectoryInfo di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Office Tools\\Backup");
            if (!di.Exists) this.CreateDirectory(di.FullName);
            this.settingsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Office Tools\\Backup\\settings.xml";
            this.logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Office Tools\\Backup\\backupLog.xml";
        }
        #endregion

        #region Utility
        /// <summary>
        /// Create a Directory and all parent directories if non-existant.
        /// </summary>
        /// <param name="path"></param>
        protected void CreateDirectory(string path)
        {
            // Recurses up to the first existing ancestor, then creates each missing level on the
            // way back down.
            DirectoryInfo dir = new DirectoryInfo(path);
            if (!dir.Parent.Exists) CreateDirectory(dir.Parent.FullName);
            if (!dir.Exists) dir.Create();
        }

        /// <summary>
        /// Writes only the message to the service's event log, and swallows a failure to write so
        /// the handler raises nothing itself.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                EventLog.WriteEntry("An exception has occurred while backing up your Office Tools Database : " + ((Exception)e.ExceptionObject).Message);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The log handler is attached before the timer is enabled, so errors from the first backup
        /// are logged.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            
            this.ErrorEncountered += new LogErrorHandler(otBackupService_ErrorEncountered);
            this.TimeKeeper.Elapsed += new ElapsedEventHandler(TimeKeeper_Elapsed);
            this.TimeKeeper.Enabled = true;
        }

        /// <summary>
        /// Only stops new ticks; backup threads already running carry on.
        /// </summary>
        protected override void OnStop()
        {
            TimeKeeper.Enabled = false;
        }

        /// <summary>
        /// Records time, type, message, source, method and stack trace. Any failure while logging
        /// is swallowed so it never reaches the backup thread.
        /// </summary>
        private void otBackupService_ErrorEncountered(Exception error)
        {
            try
            {
                XElement xError = new XElement(XName.Get("Exception"));
                xError.Add(new XElement(XName.Get("DateTime"), DateTime.Now.ToString()));
                xError.Add(new XElement(XName.Get("Type"), error.GetType().ToString()));
                xError.Add(new XElement(XName.Get("Message"), error.Message));
                if (error.Source != null) xError.Add(new XElement(XName.Get("Source"), error.Source));
                if (error.TargetSite != null) xError.Add(new XElement(XName.Get("Target"), error.TargetSite.Name));
                xError.Add(new XElement(XName.Get("StackTrace"), error.StackTrace));
                WriteToBackupLog(xError);
            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Ticks off every minute to compare current running hour, minute, weekday with Backup Schedule to determine if a backup should start
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimeKeeper_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Re-arms the timer for half a second after the next minute starts, so the ticks do
            // not drift past a minute and skip it.
            this.TimeKeeper.Interval = 60500 - e.SignalTime.Second * 1000 - e.SignalTime.Millisecond;
            // - Load Settings
            xSettings _settings = new xSettings(GlobalFunctions.LoadSettings(settingsPath));
            // Settings were just reloaded from disk, so edits apply at the next minute without a
            // restart. The match uses the clock at this moment, not e.SignalTime.
            DateTime now = DateTime.Now;
            xSettings.Time ntime = new xSettings.Time(now.Hour, now.Minute);
            foreach (xSettings.Time time in _settings.BackupTimes)
            {
                // Both sides go through Time.ToString, so a saved "07:05" equals 7:05 here. Each
                // matching entry starts its own backup, so a time listed twice runs two.
                if (time.ToString() == ntime.ToString())
                {
                    // A matching time starts a backup only if the flag for today's weekday is set.
                    switch (now.DayOfWeek)
                    {
                        case DayOfWeek.Friday:
                            if (_settings.Friday) StartBackup(_settings);
                            break;
                        case DayOfWeek.Monday:
                            if (_settings.Monday) StartBackup(_settings);
                            break;
                        case DayOfWeek.Saturday:
                            if (_settings.Saturday) StartBackup(_settings);
                            break;
                        case DayOfWeek.Sunday:
                            if (_settings.Sunday) StartBackup(_settings);
                            break;
                        case DayOfWeek.Thursday:
                            if (_settings.Thursday) StartBackup(_settings);
                            break;
                        case DayOfWeek.Tuesday:
                            if (_settings.Tuesday) StartBackup(_settings);
                            break;
                        case DayOfWeek.Wednesday:
                            if (_settings.Wednesday) StartBackup(_settings);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the backup in a new Thread.
        /// </summary>
        /// <param name="mSettings"></param>
        private void StartBackup(xSettings mSettings)
        {
            // Each backup gets its own thread, so the timer handler does not wait for it. The
            // thread receives the settings object loaded for this tick.
            Thread thr = new Thread(RunBackup);
            thr.Start(mSettings);
        }
        #endregion

        #region Backup
        /// <summary>
        /// Runs the backup in a new Thread.
        /// </summary>
        /// <param name="sett"></param>
        private void RunBackup(object sett)
        {
            // - Start Backup
            try
            {
                xSettings settings = (xSettings)sett;
                // - Verify Backup Path, Create if Nonexistant.
                bool bValidPath = VerifyBackupFolder(settings.BackupPath);
                // A failed check is logged, but the backup below still runs.
                if (!bValidPath)
                {
                    Exception nError = new Exception("Backup Path could not be found:" + settings.BackupPath);
                    LastErrorEncountered = nError;
                    if (ErrorEncountered != null)
                        ErrorEncountered(nError);
                }
                // - Run Backup script against DB
                if (RunBackupSQLScript(settings.Server, settings.BackupPath, settings.IncludeSample, settings.Credentials.User, settings.Credentials.Pass, settings.CompressBackup))
                    CleanupFiles(settings.BackupPath, settings.RetainValue);
                else
                {
                    // Reached when RunBackupSQLScript returns false, which has already logged the
                    // underlying exception, so this adds a second, general entry. Cleanup is
                    // skipped, so older files stay in place.
                    Exception nError = new Exception("Unable to backup database.");
                    LastErrorEncountered = nError;
                    if (ErrorEncountered != null) ErrorEncountered(nError);
                }

            }
            catch (Exception ex)
            {
                // Here LastErrorEncountered is updated only when a handler is attached.
                if (ErrorEncountered != null)
                {
                    LastErrorEncountered = ex;
                    ErrorEncountered(ex);
                }
            }
        }

        private void RunBackupCallback()
        {

        }

        /// <summary>
        /// Runs the backup sql script and compresses if neccessary.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="backupPath"></param>
        /// <param name="sample"></param>
        /// <param name="user"></param>
        /// <param name="pass"></param>
        /// <param name="compress"></param>
        /// <returns></returns>
        protected bool RunBackupSQLScript(string server, string backupPath, bool sample, string user, string pass, bool compress)
        {
            bool result = false;
            // ToFileTime gives the time as a count of 100-nanosecond intervals, which makes each
            // name unique per run. The two names read the clock separately.
            string backupFile = backupPath + "\\OfficeToolsPro_FullBackup_" + DateTime.Now.ToFileTime() + ".bak";
            string backupFileSample = backupPath + "\\Sample_FullBackup_" + DateTime.Now.ToFileTime() + ".bak";
            // The database names are fixed in the SQL, so settings.Database is not used here. Only
            // the file path is passed as a parameter.
            string sql = "BACKUP DATABASE [OfficeToolsPro] TO DISK=@backupFile WITH NOFORMAT, NOINIT, NAME = N'OfficeToolsPro-Full Database Backup', SKIP, NOREWIND, NOUNLOAD, STATS = 10;";
            string sqlSample = "BACKUP DATABASE [Sample] TO DISK=@backupFile WITH NOFORMAT, NOINIT, NAME = N'Sample-Full Database Backup', SKIP, NOREWIND, NOUNLOAD, STATS = 10;";
            SqlConnection conn = null;
            SqlCommand command = null;
            try
            {
                conn = GetSqlConnection(server, user, pass);
                // Connects to master, not to the database being backed up.
                conn.Open();
                command = new SqlCommand(sql, conn);
                command.Parameters.AddWithValue("@backupFile", backupFile);
                // 1200 seconds, that is 20 minutes, for each BACKUP statement.
                command.CommandTimeout = 1200;
                command.ExecuteNonQuery();
                // Compression runs after the main backup completes and before the Sample backup
                // starts.
                if (compress)
                    GlobalFunctions.CompressFile(new FileInfo(backupFile));
                if (sample)
                {
                    // The first command is disposed before the variable is reused, so finally
                    // disposes only the second.
                    command.Dispose();
                    command = new SqlCommand(sqlSample, conn);
                    command.Parameters.AddWithValue("@backupFile", backupFileSample);
                    command.CommandTimeout = 1200;
                    command.ExecuteNonQuery();
                    if (compress)
                        GlobalFunctions.CompressFile(new FileInfo(backupFileSample));
                }
                // True only when every step succeeded. A failure in the Sample step returns false
                // even though the main backup file was written.
                result = true;
            }
            catch (Exception ex)
            {
                LastErrorEncountered = ex;
                if (ErrorEncountered != null)
                    ErrorEncountered(ex);
                result = false;
            }
            finally
            {
                // Runs on success and failure, releasing the command and connection whichever step
                // threw.
                if (command != null) command.Dispose();
                if (conn != null)
                {
                    if (conn.State != System.Data.ConnectionState.Closed) conn.Close();
                    conn.Dispose();
                }
            }
            return result;
        }


        /// <summary>
        /// Generates new SQL Connection with username/pass/server
        /// </summary>
        /// <param name="server"></param>
        /// <param name="user"></param>
        /// <param name="pass"></param>
        /// <returns></returns>
        private SqlConnection GetSqlConnection(string server, string user, string pass)
        {
            // Empty strings fall back to the sa login with the DefaultSaPassword app setting
            // (App.config). Null values pass through and become "" below.
            if (user == "") user = "sa";
            if (pass == "") pass = ConfigurationManager.AppSettings["DefaultSaPassword"];
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server ?? "";
            builder.InitialCatalog = "Master";
            builder.UserID = user ?? "";
            builder.Password = pass ?? "";
            builder.ConnectTimeout = 1200;
            return new SqlConnection(builder.ConnectionString);
        }
        #endregion
        #region Cleanup
        /// <summary>
        /// Checks for -.bak/-.zip files with modified dates older than 'Retain' value passed to remove.
        /// 
        /// int : RetainValue                  Description
        /// --------------------------------------------------
        /// -1  -  Do Nothing and Overwrite all Files between schedules.
        ///  0  -  Delete all intermediate copies each backup. - default
        ///  1+ -  Will retain from 1 to X number of days set.
        /// </summary>
        /// <param name="backupPath"></param>
        /// <param name="RetainValue"></param>
        protected void CleanupFiles(string backupPath, int RetainValue)
        {
            // -1 keeps everything. Otherwise the cutoff is today's date minus RetainValue days.
            // With 3, a file created 4 days ago is deleted and one from 3 days ago is kept. With
            // 0, files created before today go. Values below -1 put the cutoff in the future, so
            // every matching file goes.
            if (RetainValue == -1) return;
            DirectoryInfo di = new DirectoryInfo(backupPath);
            List<FileInfo> files = new List<FileInfo>();
            // - get all backup files (.bak / .zip) older than specificed days (retainValue)
            foreach (FileInfo fi in di.GetFiles("*.bak"))
            {
                // Compares creation dates as whole days, and takes every .bak file in the folder,
                // not only ones this service wrote.
                if (fi.CreationTime.Date < DateTime.Now.Date.AddDays((-1 * RetainValue)))
                {
                    // - delete older files
                    files.Add(fi);
                }
            }
            foreach (FileInfo fi in di.GetFiles("*.zip"))
            {
                // A .zip counts only if its name contains ".bak", as in a name ending ".bak.zip".
                if (fi.Name.ToLower().Contains(".bak"))
                {
                    if (fi.CreationTime.Date < DateTime.Now.Date.AddDays((-1 * RetainValue)))
                    {
                        // - delete older files
                        files.Add(fi);
                    }
                }
            }
            // Each file leaves the list whether or not its delete succeeds, so the loop always
            // ends. A failure is logged and the remaining files are still tried.
            while (files.Count > 0)
            {
                try
                {
                    files[0].Delete();
                    files.Remove(files[0]);
                }
                catch (Exception ex)
                {
                    LastErrorEncountered = ex;
                    files.Remove(files[0]);
                    if (ErrorEncountered != null)
                        ErrorEncountered(ex);
                }
            }
        }
        #endregion
        #region Verification
        /// <summary>
        /// Validates backup folder exists.
        /// 
        /// Will attempt to create folder if non-existant.
        /// </summary>
        /// <param name="bkupPath"></param>
        /// <returns></returns>
        protected bool VerifyBackupFolder(string bkupPath)
        {
            // Returns false only when checking or creating throws, for example on an empty path,
            // which DirectoryInfo rejects.
            bool result = false;
            try
            {
                DirectoryInfo di = new DirectoryInfo(bkupPath);
                if (!di.Exists) this.CreateDirectory(di.FullName);
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }
        #endregion

        #region Logging
        /// <summary>
        /// Writes to Backup Log
        /// </summary>
        /// <param name="xEle"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void WriteToBackupLog(XElement xEle)
        {
            // The Synchronized attribute locks on this service instance, so threads that log at
            // the same time take turns loading and saving the file.
            XElement logToWrite = null;
            try
            {
                // If the log is missing or not valid XML, a new root is started and the old file
                // is overwritten on save. Any other load failure throws and keeps the file.
                logToWrite = XElement.Load(logPath);
            }
            catch (FileNotFoundException ex) { }
            catch (System.Xml.XmlException ex) { }
            // Starts a fresh root when there was no file or it did not parse.
            if (logToWrite == null) logToWrite = new XElement(XName.Get("OTBackupErrorLog"));
            logToWrite.Add(xEle);
            // The whole log is rewritten for every entry.
            logToWrite.Save(logPath);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Set once in the constructor and read by WriteToBackupLog.
        /// </summary>
        private string logPath;
        /// <summary>
        /// Set in the constructor; the timer reloads the settings from this path on every tick.
        /// </summary>
        private string settingsPath = "";
        protected RunBackupHandler backupDele;
        #endregion
        #endregion

    }
}
