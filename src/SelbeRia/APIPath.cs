namespace SelbeRia
{
    /// <summary>
    /// Names of the settings that hold API addresses.
    /// </summary>
    public static class APIPath
    {
        public const string GENERAL_DEVICE_PLUGIN2 = "deviceplugin2url";
    }
}
