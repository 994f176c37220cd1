#region Imported Namespaces

using System;

#endregion

namespace Infrastructure.Common.Utilities
{
    public static class Methods
    {
        #region Public Methods (Created By)

        /// <summary>
        /// True when this program is the hosted deployment, whose log entries go to the LogsAPI.
        /// </summary>
        public static bool IsHosted()
        {
            return isSet("IsHosted");
        }

        /// <summary>
        /// True on the PC whose log folder is "..\Logs".
        /// </summary>
        public static bool IsLordaliaPC()
        {
            return isSet("IsLordaliaPC");
        }

        #endregion

        #region Private Methods (Created By)

        private static bool isSet(string pVariable)
        {
            return String.Equals(Environment.GetEnvironmentVariable(pVariable), "true", StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
