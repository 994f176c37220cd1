#region Imported Namespaces

using System;
using System.Threading;
using Infrastructure.Common.Enums;
using Logging;

#endregion

namespace Example
{
    public static class Program
    {
        #region Public Methods (Created By)

        /// <summary>
        /// Logs one entry: venueId logType message [exceptionMessage]. Whether it goes to the local
        /// file or to the LogsAPI is the library's choice (IsHosted).
        /// </summary>
        public static int Main(string[] pArgs)
        {
            int venueId;
            LordaliaLogType logType;
            if (pArgs.Length < 3 || !Int32.TryParse(pArgs[0], out venueId) || !Enum.TryParse(pArgs[1], true, out logType))
            {
                Console.Error.WriteLine("usage: <venueId> <logType> <message> [<exceptionMessage>]; logType is one of " + String.Join(", ", Enum.GetNames(typeof(LordaliaLogType))));
                return 1;
            }

            CustomLogger.CreateLog(venueId, logType, pArgs[2], pArgs.Length > 3 ? new Exception(pArgs[3]) : null);

            // The workers are background threads: give them time to post a queued entry.
            Thread.Sleep(2000);
            Console.WriteLine("Local logs go to " + AppDomain.CurrentDomain.BaseDirectory + "Logs");
            return 0;
        }

        #endregion
    }
}
