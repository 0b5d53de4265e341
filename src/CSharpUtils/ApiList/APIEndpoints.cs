/*
 * Holds the relative URL paths used for unattended-computer connection info, status and actions,
 * and for the plugin update check.
 */
namespace CSharpUtils.ApiList
{
    class ApiEndpoints
    {
        internal const string api_connection_info = "/api/v2/unattended/connection_info";
        internal const string api_connection_status = "/api/v1/unattended_computer/connection_status";
        internal const string api_action = "/api/v1/unattended_computer/action";

        internal const string CHECK_UPDATE_V1_API = "/api/v1/customer_plugin/check_update";
    }
}
