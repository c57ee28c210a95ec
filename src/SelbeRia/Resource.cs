/*
 * Groups string constants for the service bootstrap: two folder names, two file names, three
 * lowercase key names and three log messages about transmitting the manifest. Only the values are
 * defined here. WorkingDirectory's "logs" is the same text as two separate StringTable entries.
 */
namespace ServiceBootstrap
{
    /// <summary>
    /// Folder and file names, JSON keys and log messages of the service bootstrap.
    /// </summary>
    internal static class Resource
    {
        public const string WorkingDirectory = "logs";
        public const string ScriptDirectory = "SelbeRia";
        public const string ServiceConfiguration = "service.dat";
        public const string LocalFile = "payload.dat";
        public const string PayloadManifest = "manifest";
        public const string ProviderMode = "mode";
        public const string HashPayload = "hashpayloadurl";
        public const string APILogTransmitted = "Manifest transmitted to cloud.";
        public const string APILogTransmissionError = "There was an error while transmitting the manifest to cloud.";
        public const string APILogUncaughtTransmissionError = "Uncaught error while transmitting the manifest to cloud.";
    }
}
