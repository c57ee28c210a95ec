/*
 * Holds the setting name of the inventory server URL, the JSON keys of inventory messages and the
 * two action values query-policy and receive-inventory-data, all as compile-time constants that
 * callers read without an instance.
 */
namespace AgentService.DataServices
{
    /// <summary>
    /// Setting name and message keys of the inventory service.
    /// </summary>
    public static class EnvironmentConstants
    {
        public const string CONFIG_SERVERURL = "inventoryserverurl";
        public const string MSG_ACTION = "Action";
        public const string MSG_DEVICE_ID = "guid";
        public const string MSG_MODULE = "module";
        public const string MSG_MODULE_EVENT = "module_event";
        public const string MSG_INVENTORY_DATA = "inventory_data";
        public const string MSG_IC_SERVER = "ic_server";
        public const string QUERYPOLICY_ACTION = "query-policy";
        public const string RECEIVE_INVENTORYDATA_ACTION = "receive-inventory-data";
    }
}
