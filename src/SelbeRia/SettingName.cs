namespace SelbeRia
{
    /// <summary>
    /// Names of settings read from conf.dat.
    /// </summary>
    public static class SettingName
    {
        public const string APIServerBaseUrl = "apiserverbaseurl";
    }
}
