/*
 * Gathers the setting names, JSON keys, URL fragments, file names and log messages of the Thor
 * analysis collector into one shared object. Callers reach the values through GetInstance, which
 * builds the object on first use and returns that same object afterwards. The members are readonly
 * instance fields, so their values are fixed once the object is built and callers cannot change
 * them. Several fields hold identical text under different names. Many log messages begin or end
 * with a space so that they read correctly when joined with a name or value.
 */
namespace SelbeRia.Collections
{
    // Names, keys and messages of the Thor analysis collector (ThorAnalysisCollector).
    public class Constants
    {
        /// <summary>
        /// Shared object, null until the first GetInstance call.
        /// </summary>
        private static Constants instance;

        /// <summary>
        /// Creates the object only while the field is still null and otherwise returns the stored
        /// one, so repeated calls return the same reference and the field values are built once.
        /// </summary>
        public static Constants GetInstance()
        {
            if (instance == null)
            {
                instance = new Constants();
            }
            return instance;
        }

        // Setting names (conf.dat)
        public readonly string COLLECTION_API_URL_KEY = "collectionapiurl";
        /// <summary>
        /// These fields hold setting names, not the settings' values; the URL and paths themselves
        /// have to be looked up under these names.
        /// </summary>
        public readonly string COLLECTION_API_INSTALL_PATH_KEY = "collectionapiinstallpath";
        public readonly string COLLECTION_API_LOG_PATH_KEY = "collectionapilogpath";

        // Requests and their kinds
        public readonly string TYPE_STRING = "type";
        /// <summary>
        /// Same key text as the guid field that the other collectors in this namespace add to their
        /// requests.
        /// </summary>
        public readonly string DEVICE_ID_STRING = "guid";
        public readonly string ANALYSIS_INTERVAL_GET_VALUE = "get-thor-analysis";
        public readonly string ANALYSIS_DETAIL_GET_VALUE = "get-thor-analysis-detail";

        // Keys of the server rows and details
        public readonly string ANALYSIS_TYPE_ANALYSIS = "analysis";
        /// <summary>
        /// The primary and secondary values below are the texts paired with this file_type key.
        /// </summary>
        public readonly string ANALYSIS_FILE_TYPE_KEY = "file_type";
        public readonly string ANALYSIS_PRIMARY_FILE_TYPE = "primary";
        public readonly string ANALYSIS_SECONDARY_FILE_TYPE = "secondary";
        public readonly string ANALYSIS_HASH_KEY = "hash";
        public readonly string ANALYSIS_SCHEDULE_KEY = "scheduler";
        public readonly string ANALYSIS_INTERVAL_KEY = "interval";
        public readonly string ANALYSIS_VERSION_LOG_KEY = "version_log";
        public readonly string INDICATOR_DATA_KEY = "data";
        public readonly string INDICATOR_FILE_KEY = "indicator_file";
        /// <summary>
        /// The two destination keys hold the same texts as ANALYSIS_CLIENT_DESTINATION_KEY and
        /// ANALYSIS_CLIENT_OUTPUT_KEY further down, so either field yields the same JSON key.
        /// </summary>
        public readonly string ANALYSIS_CLIENT_INPUT_FILE_KEY = "sample_file";
        public readonly string ANALYSIS_CLIENT_INPUT_DESTINATION_KEY = "destination";
        public readonly string ANALYSIS_CLIENT_OUTPUT_DESTINATION_KEY = "output";
        public readonly string ANALYSIS_DETAIL_FILES_KEY = "files";
        public readonly string CONTENTS_STRING = "contents";
        public readonly string ANALYSIS_DETAIL_ORIGINAL_FILE_KEY = "original_file";
        public readonly string ANALYSIS_VERSION_KEY = "version";

        // Frequencies and date window (start-end)
        public readonly string ANALYSIS_FREQUENCY_DAILY = "daily";
        public readonly string ANALYSIS_FREQUENCY_WEEKLY = "weekly";
        public readonly string ANALYSIS_FREQUENCY_MONTHLY = "monthly";
        /// <summary>
        /// Eight digits, year then month then day with no separators; because the width is fixed,
        /// two such strings sort in date order when compared as plain text.
        /// </summary>
        public readonly string DATE_TIME_FORMAT = "yyyyMMdd";

        // Packages
        public readonly string ANALYSIS_PRIMARY_FILE = "thor-primary";
        public readonly string ANALYSIS_SECONDARY_FILE = "thor-secondary";
        public readonly string ANALYSIS_PRIMARY_PACKAGE = "ThorPrimary";
        public readonly string ANALYSIS_SECONDARY_PACKAGE = "ThorSecondary";
        /// <summary>
        /// Both location fields hold the same text.
        /// </summary>
        public readonly string ANALYSIS_PRIMARY_LOCATION = "signatures";
        public readonly string ANALYSIS_SECONDARY_LOCATION = "signatures";

        // URL parts: <api>/analysis/version/<file>, <api>/analysis/<file>/package/<version>,
        // <install path>/analysis/<package>/version.txt, <install path>/packages/<package>/<package lower>-<version>.zip
        public readonly string ANALYSIS_BASE_ENDPOINT = "://";
        /// <summary>
        /// ANALYSIS_BASE_ENDPOINT is the separator that sits between a scheme and a host name; the
        /// other endpoints begin with a slash, so each can be appended directly to a base that has
        /// no trailing slash.
        /// </summary>
        public readonly string ANALYSIS_VERSION_ENDPOINT = "/analysis/version/";
        public readonly string ANALYSIS_DEVICE_ENDPOINT = "/analysis/";
        public readonly string ANALYSIS_DATA_ENDPOINT = "/package/";
        public readonly string ANALYSIS_VERSION_SUFFIX = "/version.txt";
        public readonly string ANALYSIS_TAR_ENDPOINT = "/packages/";
        /// <summary>
        /// Despite their names, these three hold a slash between the package folder and the file
        /// name, a hyphen before the version and the .zip ending of the package file layout above.
        /// </summary>
        public readonly string ANALYSIS_TAR_HASH_EXTENSION = "/";
        public readonly string ANALYSIS_TAR_VERSION_EXTENSION = "-";
        public readonly string ANALYSIS_TAR_TAR_EXTENSION = ".zip";

        // Local files (temp folder "local" and install folder)
        public readonly string ANALYSIS_DATA_PATH = "local";
        public readonly string ANALYSIS_DATA_DIRECTORY = "analysis";
        public readonly string ANALYSIS_DATA_FILE = "analysis-sent.json";
        /// <summary>
        /// A JSON key name, unlike the file names around it.
        /// </summary>
        public readonly string ANALYSIS_LAST_VERSION_CHECK_KEY = "last_sent";
        public readonly string ANALYSIS_TAR_FILE = "analysis-package.zip";
        /// <summary>
        /// Holds the same file name as ANALYSIS_TAR_FILE.
        /// </summary>
        public readonly string ANALYSIS_CORTANA_TAR_FILE = "analysis-package.zip";
        public readonly string ANALYSIS_VERSION_FILE = "version.txt";
        /// <summary>
        /// A search pattern rather than a file name: the wildcard matches any name ending in .log.
        /// </summary>
        public readonly string ANALYSIS_LOG_FILE = "*.log";
        public readonly string IMMEDIATE_FILE = "immediate.txt";
        public readonly string IMMEDIATE_FLAG = "true";

        // Analysis client and its JSON configuration
        public readonly string ANALYSIS_CLIENT = "ThorAnalysisClient.exe";
        public readonly string ANALYSIS_CLIENT_CONFIG = "ThorAnalysisClient.json";
        public readonly string ANALYSIS_CLIENT_INPUT = "ThorAnalysisInput.json";
        public readonly string ANALYSIS_CLIENT_OUTPUT = "ThorAnalysisOutput.json";
        public readonly string ANALYSIS_CLIENT_DEVICE_NAME = "SelbeRia";
        public readonly string ANALYSIS_CLIENT_NAME_KEY = "name";
        public readonly string ANALYSIS_CLIENT_SYSTEM_IP_KEY = "system_ip";
        public readonly string ANALYSIS_CLIENT_INDICATORS_KEY = "indicators";
        public readonly string ANALYSIS_CLIENT_DECOMPILED_FILE_KEY = "output_file";
        public readonly string ANALYSIS_CLIENT_DECOMPILED_BASE_KEY = "input_file";
        public readonly string ANALYSIS_CLIENT_LOG_KEY = "log_url";
        public readonly string ANALYSIS_CLIENT_CONFIG_KEY = "config";
        public readonly string ANALYSIS_CLIENT_TIMEOUT_KEY = "timeout";
        /// <summary>
        /// The only int member, paired with the timeout key above; every other member is a string.
        /// </summary>
        public readonly int ANALYSIS_CLIENT_TIMEOUT_VALUE = 300;
        public readonly string ANALYSIS_CLIENT_DESTINATION_KEY = "destination";
        public readonly string ANALYSIS_CLIENT_INPUT_KEY = "input";
        public readonly string ANALYSIS_CLIENT_FILE_INDICATOR_KEY = "file";
        public readonly string ANALYSIS_CLIENT_OUTPUT_KEY = "output";

        // Log messages
        public readonly string ANALYSIS_DATA_STATUS = "Thor analysis collector ready.";
        public readonly string ANALYSIS_COLLECTION_THREAD_NAME = "ThorAnalysisCollector";
        public readonly string ANALYSIS_COLLECTION_START = "Thor analysis collection started.";
        public readonly string ANALYSIS_COLLECTION_STOP = "Thor analysis collection finished.";
        public readonly string ANALYSIS_GET_API_URL = "Reading device guid and API URL.";
        /// <summary>
        /// Messages ending in a space or colon are prefixes that need a value appended, such as the
        /// device guid after ANALYSIS_GUID.
        /// </summary>
        public readonly string ANALYSIS_GUID = "Device guid: ";
        public readonly string ANALYSIS_EMPTY_GUID = "Device guid is empty, nothing to do.";
        public readonly string ANALYSIS_GET_INTERVAL = "Requesting the analysis list.";
        public readonly string ANALYSIS_GET_INTERVAL_FAIL = "Thor analysis collection failed.";
        public readonly string ANALYSIS_EMPTY_LIST = "No analysis received.";
        public readonly string ANALYSIS_LOG_NAME = "Analysis ";
        /// <summary>
        /// Messages starting with a space are suffixes for a text that begins with
        /// ANALYSIS_LOG_NAME and a name; with the name A1 they read "Analysis A1 received." or
        /// "Analysis A1 has no version log, skipped."
        /// </summary>
        public readonly string ANALYSIS_RECEIVED = " received.";
        public readonly string ANALYSIS_EMPTY_VERSION_LOG = " has no version log, skipped.";
        public readonly string ANALYSIS_VERSION_LOG_DENIED = " is not due (frequency or date window), skipped.";
        public readonly string ANALYSIS_EMPTY_CONTENTS = " has no detail contents, skipped.";
        public readonly string ANALYSIS_COLLECTION_VERSION_NULL = "No package version found, analysis skipped.";
        public readonly string ANALYSIS_DOWNLOAD_FAILED = "Package download failed, analysis skipped.";
        public readonly string ANALYSIS_COLLECTION_VERSION_MATCH_FAILED = "Checking the installed package version failed.";
        public readonly string ANALYSIS_COLLECTION_ERROR = "Analysis failed.";
        public readonly string ANALYSIS_CLIENT_CONFIG_GENERATED = "Analysis client configuration generated.";
        public readonly string ANALYSIS_CLIENT_CONFIG_SAVED = "Analysis client configuration saved.";
        public readonly string ANALYSIS_CLIENT_FINISHED = "Analysis client finished.";
        public readonly string ANALYSIS_CLIENT_OUTPUT_READ = "Analysis client output read.";
        public readonly string ANALYSIS_HAS_VERSION_LOG = "Version log frequency: ";
        public readonly string ANALYSIS_LAST_VERSION_CHECK_DATE = "Last sent: ";
        /// <summary>
        /// FILE_ENTRY and ANALYSIS_EXTENSION both hold a single period.
        /// </summary>
        public readonly string FILE_ENTRY = ".";
        /// <summary>
        /// The two messages with {0} are composite format strings; string.Format with the value
        /// true gives "Frequency check: True." because a bool formats as True or False.
        /// </summary>
        public readonly string ANALYSIS_DATE_VALID = "Frequency check: {0}.";
        public readonly string ANALYSIS_IINDICATOR_VALUE = "Date window check: {0}.";
        /// <summary>
        /// Followed by a value and then DATE_INVALID it reads, for the value x, "Date window x is
        /// invalid."
        /// </summary>
        public readonly string ANALYSIS_INIDICATOR_VALUE = "Date window ";
        public readonly string DATE_INVALID = " is invalid.";
        public readonly string UNEXPECTED_INDICATOR_VALUE = "Unexpected date window value.";
        public readonly string ANALYSIS_VERSION_VALIDATE_FAIL = "Version log check failed.";
        public readonly string ANALYSIS_GET_VERSION_FAIL = "Getting the package version failed.";
        public readonly string ANALYSIS_GET_VERSION = "Attempting to get the package version from the install path.";
        public readonly string ANALYSIS_DOWNLOAD_VERSION_FAIL = "Getting the package version from the install path failed.";
        public readonly string ANALYSIS_GET = "Attempting GET to ";
        public readonly string ANALYSIS_DOWNLOADED = "Downloaded ";
        public readonly string ANALYSIS_EXTENSION = ".";
        public readonly string ANALYSIS_INDICATOR_ROOT = "Attempting to download the package.";
        public readonly string ANALYSIS_TAR = "Attempting to download the package from the install path.";
        public readonly string ANALYSIS_NO_CONTENT = "Download returned no content.";
        /// <summary>
        /// Wrapped around a file name: this prefix, then the name, then ANALYSIS_MADE_EXTENSION.
        /// </summary>
        public readonly string ANALYSIS_TEMP_DIRECTORY = "Temporary file ";
        public readonly string ANALYSIS_MADE_EXTENSION = " made.";
        public readonly string ANALYSIS_DOWNLOAD_INDICATOR_FAIL = "Downloading the package failed.";
        public readonly string ANALYSIS_DOWNLOAD_TAR_FAIL = "Downloading the package from the install path failed.";
    }
}
