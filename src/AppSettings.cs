using System.Data.SqlClient;

namespace DBObjectSearchLib
{
    /// <summary>
    /// Process-wide shared state; CheckDBStatus overwrites the three flags on each call.
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// Used by SqlHelper calls in CheckDBStatus; must be set before that method runs.
        /// </summary>
        public static string ConnectionString { get; set; }

        public static SqlConnectionStringBuilder ConnectionStringBuilder { get; set; }

        /// <summary>
        /// true if aux tables have been created
        /// </summary>
        public static bool IsTablesCreated { get; set; }

        /// <summary>
        /// true if trigger has been created
        /// </summary>
        public static bool IsTriggerCreated { get; set; }

        /// <summary>
        /// true if trigger has been enabled
        /// </summary>
        public static bool IsTriggerEnabled { get; set; }
    }
}
