/*
 * Sends log entries either to a remote logs service or to local text files. When
 * Methods.IsHosted() returns true or the caller sets pIsOnline, CreateLog builds a CustomLog,
 * pairs it with an attempt counter and puts it on a bounded static queue without blocking. Three
 * background threads started by the static constructor take entries off that queue and post them,
 * requeueing failed ones after a growing delay and dropping them after five failures. Otherwise
 * the entry is appended synchronously to a file under the application's Logs folder. The queue and
 * the overflow-warning flag are shared by every caller and worker thread.
 */
#region Imported Namespaces

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Infrastructure.Common.Enums;
using Infrastructure.Common.Utilities;

#endregion

namespace Logging
{
    public class CustomLogger
    {
        #region Private Fields (Created By)

        /// <summary>
        /// Bound on pending entries; once 10000 are waiting, TryAdd fails and CreateLog starts
        /// evicting the oldest entry.
        /// </summary>
        private const int mQueueCapacity = 10000;
        private const int mWorkerCount = 3;
        /// <summary>
        /// A delivery is tried at most this many times, counting the first post, before the entry
        /// is traced and discarded.
        /// </summary>
        private const int mMaxAttempts = 5;
        /// <summary>
        /// Timeout passed to each post, so a slow service can hold a worker for up to 30 seconds
        /// per entry.
        /// </summary>
        private const int mLogsApiTimeoutMs = 30000;

        /// <summary>
        /// Shared by all callers of CreateLog, the worker threads and the retry timers; created
        /// once in the static constructor.
        /// </summary>
        private static readonly BlockingCollection<QueuedLog> mLogQueue;
        /// <summary>
        /// Holds 0 or 1, changed only through Interlocked.Exchange; 1 means the queue-full warning
        /// has already been traced and is not repeated until an add succeeds.
        /// </summary>
        private static int mOverflowWarned;

        #endregion

        #region Constructors (Created By)

        /// <summary>
        /// Runs once, before the first use of CustomLogger, so the queue exists and the workers are
        /// running before any entry is added.
        /// </summary>
        static CustomLogger()
        {
            mLogQueue = new BlockingCollection<QueuedLog>(mQueueCapacity);

            for (int i = 0; i < mWorkerCount; i++)
            {
                // Background threads do not keep the process alive, so entries still queued or
                // waiting on a retry timer at exit are not delivered.
                Thread worker = new Thread(processLogQueue)
                {
                    IsBackground = true,
                    Name = "Logging.CustomLogger.RemoteLogWorker" + i
                };
                worker.Start();
            }
        }

        #endregion

        #region Private Methods (Created By)

        private static void processLogQueue()
        {
            // Blocks until an entry is available; each entry is taken by exactly one worker, so up
            // to three posts run at once and delivery order is not guaranteed.
            foreach (QueuedLog queued in mLogQueue.GetConsumingEnumerable())
            {
                try
                {
                    // The returned bool is ignored; only a thrown exception counts as a failed
                    // delivery and leads to a retry.
                    new Wrapper.CommunicationWrapper(APIs.LogsAPI).Post<bool>("/logs/Create", queued.Log, mLogsApiTimeoutMs);
                }
                catch
                {
                    // Attempts is stored on the shared QueuedLog, so the count survives the trip
                    // back through the queue.
                    queued.Attempts += 1;

                    if (queued.Attempts >= mMaxAttempts)
                    {
                        Trace.TraceError("CustomLogger: dropping log entry after " + mMaxAttempts + " failed delivery attempts to LogsAPI. VenueId=" + queued.Log.VenueId + ", LogType=" + queued.Log.LogType + ", Message=" + queued.Log.Message);
                        continue;
                    }

                    // Linear backoff capped at 5 seconds: failures 1 to 4 wait 500, 1000, 1500 and
                    // 2000 ms, and the fifth failure is dropped above instead.
                    int delayMs = Math.Min(500 * queued.Attempts, 5000);
                    // Declared before it is assigned so the callback can refer to it and dispose
                    // the timer after its single firing.
                    Timer retryTimer = null;
                    // The worker does not sleep while waiting; a one-shot timer puts the entry
                    // back later, so the worker moves straight on to the next entry.
                    retryTimer = new Timer(
                        delegate (object state)
                        {
                            // The entry goes back to the tail of the queue, behind newer ones, and
                            // is dropped if the queue is full at that moment.
                            if (!mLogQueue.TryAdd(queued))
                            {
                                Trace.TraceError("CustomLogger: dropping log entry — queue full while requeueing after a failed delivery attempt (attempt " + queued.Attempts + "/" + mMaxAttempts + "). VenueId=" + queued.Log.VenueId + ", LogType=" + queued.Log.LogType + ", Message=" + queued.Log.Message);
                            }
                            retryTimer.Dispose();
                        },
                    null,
                        delayMs,
                        Timeout.Infinite);
                }
            }
        }

        #endregion

        #region Public Methods (Created By)

        /// <summary>
        /// Never blocks on the remote path; an entry that carries an exception always gets the
        /// Exception category, whatever pLogCategory says.
        /// </summary>
        public static void CreateLog(int pVenueID, LordaliaLogType pLogType, object pMessage, Exception pException = null, bool pIsOnline = false, LordaliaLogCategory pLogCategory = LordaliaLogCategory.Unknown)
        {
            // Null, empty or whitespace-only messages with no exception are skipped.
            if (pException == null && String.IsNullOrEmpty(pMessage?.ToString().Trim()))
                return;

            if (Methods.IsHosted() || pIsOnline) // pIsOnline a temporary fix to appease those upstream who don't want to update their servers
            {
                string message;
                try
                {
                    // If GetEntryAssembly returns null, this line throws and the catch below
                    // stores the plain message without the prefix.
                    message = "Entry Assembly - (" + Assembly.GetEntryAssembly().GetName().Name + ") " + pMessage.ToString();
                }
                catch
                {
                    message = pMessage?.ToString() ?? string.Empty;
                }

                CustomLog log = new CustomLog()
                {
                    Message = message,
                    Date = DateTime.Now,
                    Exception = pException?.ToString(),
                    VenueId = pVenueID,
                    LogType = pLogType,
                    LogCategory = pException != null ? LordaliaLogCategory.Exception : pLogCategory
                };

                QueuedLog queued = new QueuedLog()
                {
                    Log = log,
                    Attempts = 0
                };

                // TryAdd with no timeout returns at once, so a caller is never held up by a full
                // queue.
                if (!mLogQueue.TryAdd(queued))
                {
                    // Drop-oldest policy: discard the head of the queue to make room for the newest entry.
                    // Another caller or a worker may fill that space first, which is why the second
                    // TryAdd can still fail.
                    mLogQueue.TryTake(out _);

                    if (!mLogQueue.TryAdd(queued))
                    {
                        Trace.TraceWarning("CustomLogger: log queue full and retry-add failed — dropping entry. VenueId=" + pVenueID + ", LogType=" + pLogType + ", Message=" + message);
                    }

                    // Only the first overflow since the last successful add is reported, which
                    // avoids one warning per dropped entry during a long outage.
                    if (Interlocked.Exchange(ref mOverflowWarned, 1) == 0)
                    {
                        Trace.TraceWarning("CustomLogger: remote log queue full (capacity " + mQueueCapacity + ") — dropping oldest queued entries until it drains. Check LogsAPI availability/latency.");
                    }
                }
                else
                {
                    // A successful add re-arms the overflow warning for the next time the queue
                    // fills.
                    Interlocked.Exchange(ref mOverflowWarned, 0);
                }
            }
            else
                writeLog(pVenueID, pMessage?.ToString(), pException, pLogType);
        }
        
        /// <summary>
        /// Writes one block per entry: a timestamp and version line, the message, then the exception
        /// text and that of up to five levels of inner exceptions, followed by a blank line. Any
        /// failure here is silently swallowed.
        /// </summary>
        private static void writeLog(int pVenueID, string pMessage, Exception pException, LordaliaLogType pLogType)
        {
            try
            {
                //No need to log empty messages
                if (String.IsNullOrEmpty(pMessage) && pException == null)
                    return;
                if (pException == null && !String.IsNullOrEmpty(pMessage) && pMessage.Trim() == "")
                    return;

                //Prefix to make these entries easier to find in the log file
                if (pLogType == LordaliaLogType.GuestAPIUrlError || pLogType == LordaliaLogType.GuestAPIUrlMessage)
                    pMessage = "Guest API URL -- " + pMessage;
                
                //Log path
                String FileName = AppDomain.CurrentDomain.BaseDirectory + "Logs";
                // The first address of the local host is compared with a fixed literal; the result
                // picks both the folder and the file layout below.
                bool isLogServer = Dns.GetHostByName(Dns.GetHostName()).AddressList[0].ToString() == "192.168.0.227";
                
                //If using LordaliaPC, log to Lordalia's log folder
                if (Methods.IsLordaliaPC() & isLogServer)
                    FileName = AppDomain.CurrentDomain.BaseDirectory + @"..\Logs";

                //Create the directory if it does not exist
                if (!Directory.Exists(FileName))
                    Directory.CreateDirectory(FileName);

                // Each log type gets its own file or folder under Logs, named by the enum value's
                // text.
                FileName = FileName + '\\' + pLogType.ToString();
                if (isLogServer)
                {
                    //Create the directory if it does not exist
                    if (!Directory.Exists(FileName))
                        Directory.CreateDirectory(FileName);

                    // On the matching host the path becomes Logs\<LogType>\<venue id>.txt, so each
                    // venue has one file that keeps growing.
                    FileName = FileName + '\\' + pVenueID.ToString() + ".txt";
                }
                else
                    FileName = FileName + '-' + DateTime.Now.ToString("MM") + DateTime.Now.ToString("yyyy") + ".log";

                // The timestamp uses the current culture's default date format; the version is
                // appended only if every step below succeeds.
                String header = DateTime.Now.ToString();
                try
                {
                    //Get Assembly Name and version
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    if (entryAssembly != null)
                    {
                        string entryAssemblyLocation = entryAssembly.Location;
                        if (entryAssemblyLocation != null)
                        {
                            AssemblyName assemblyInformation = AssemblyName.GetAssemblyName(entryAssemblyLocation);
                            if (assemblyInformation != null)
                            {
                                Version assemblyVersion = assemblyInformation.Version;
                                if (assemblyVersion != null)
                                    header += " - " + assemblyVersion.ToString();
                            }
                        }
                    }
                }
                catch { }

                // Append mode creates the file if it is absent and otherwise writes at its end;
                // any IO failure lands in the outer empty catch and the entry is lost.
                using (FileStream fs = new FileStream(FileName, FileMode.Append, FileAccess.Write))
                {
                    using (StreamWriter writer = new StreamWriter(fs))
                    {
                        //Add Date to output message
                        writer.WriteLine(header);
                        //If we have a message with occured exception log the message
                        //else just log the exception
                        if (pException == null)
                            writer.WriteLine(pMessage);
                        else
                        {
                            //Only log if there is a message graeter than null
                            if (!String.IsNullOrEmpty(pMessage))
                                writer.WriteLine(pMessage);

                            //Write Exception Message and Trace
                            writer.WriteLine(pException.Message);
                            writer.WriteLine(pException.StackTrace);
                            if (pException.InnerException != null)
                            {
                                writer.WriteLine(pException.InnerException.Message);
                                writer.WriteLine(pException.InnerException.StackTrace);

                                if (pException.InnerException.InnerException != null)
                                {
                                    writer.WriteLine(pException.InnerException.InnerException.Message);
                                    writer.WriteLine(pException.InnerException.InnerException.StackTrace);

                                    if (pException.InnerException.InnerException.InnerException != null)
                                    {
                                        writer.WriteLine(pException.InnerException.InnerException.InnerException.Message);
                                        writer.WriteLine(pException.InnerException.InnerException.InnerException.StackTrace);

                                        if (pException.InnerException.InnerException.InnerException.InnerException != null)
                                        {
                                            writer.WriteLine(pException.InnerException.InnerException.InnerException.InnerException.Message);
                                            writer.WriteLine(pException.InnerException.InnerException.InnerException.InnerException.StackTrace);

                                            if (pException.InnerException.InnerException.InnerException.InnerException.InnerException != null)
                                            {
                                                writer.WriteLine(pException.InnerException.InnerException.InnerException.InnerException.InnerException.Message);
                                                writer.WriteLine(pException.InnerException.InnerException.InnerException.InnerException.InnerException.StackTrace);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        //Add space for layout
                        writer.WriteLine();
                    }
                }
            }
            catch
            {

            }
        }
        
        #endregion

        #region Structs (Created By)

        /// <summary>
        /// Body posted to /logs/Create; Exception holds the full ToString() text of the exception,
        /// inner exceptions included.
        /// </summary>
        public class CustomLog
        {
            public DateTime Date { get; set; }
            public string Message { get; set; }
            public string Exception { get; set; }
            public int VenueId { get; set; }
            public LordaliaLogType LogType { get; set; }
            public LordaliaLogCategory LogCategory { get; set; }
        }

        /// <summary>
        /// Mutable holder shared between a worker and its retry timer; Attempts counts failed posts
        /// for this one entry.
        /// </summary>
        private sealed class QueuedLog
        {
            public CustomLog Log;
            public int Attempts;
        }

        #endregion
    }
}
