/*
 * Holds the registry key and value names for settings, the size limits for uploaded files, and the
 * names and limits used by logging.
 */
namespace PelviNix.UploaderCore
{
    public static class Constants
    {
        public const string PELVINIX_SUBKEY = "SOFTWARE\\PelviNix";
        public const string FOLDER_CONFIGURATION = "folderConfiguration";
        public const string CHD_AUTH_KEY = "chdAuthKey";
        public const string CHD_BASE_URL = "chdBaseUrl";
        public const string FILE_TIMER_WAIT_TIME = "fileTimerWaitTime";

        public const string SERVICE_NAME = "PelviNix Upload Service";
        public const string PIPE_NAME = "BeldaRex_Pipe";

        /// <summary>
        /// Uploads need a size strictly between these bounds; other files, except .txt files, are
        /// deleted without being sent.
        /// </summary>
        public const int MIN_FILE_SIZE = 5 * 1024; // 5KB
        public const int MAX_FILE_SIZE = 20 * 1024 * 1024; // 20MB 
        public const string CURRENT_VERSION = "2.6.0";

        public static string PELVINIX = "PelviNix";
        public static string PELVINIX_LOG = PELVINIX + "Log";
        public static long MAX_LOG_FILE_SIZE = 10 * 1024 * 1024; // 10 MB

        /// <summary>
        /// While false, Sensitive writes nothing.
        /// </summary>
        public static bool SENSITIVE_ENABLED = false;


        /// <summary>
        /// Settings that must be non-blank for RequiredFieldsDefined to return true.
        /// </summary>
        public static readonly string[] REQUIRED_FIELDS =
        {
            FOLDER_CONFIGURATION,
            CHD_AUTH_KEY
        };
    }
}
