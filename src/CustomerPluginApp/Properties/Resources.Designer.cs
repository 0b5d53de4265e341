namespace CustomerPluginApp.Properties
{
    using System.Resources;

    /// <summary>
    /// Strongly typed access to the strings in Resources.resx, looked up in the current UI culture.
    /// </summary>
    public class Resources
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("CustomerPluginApp.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        public static string STR_CX_PLUGIN
        {
            get { return ResourceManager.GetString("STR_CX_PLUGIN"); }
        }

        public static string STR_EVDEZA_ASSIST
        {
            get { return ResourceManager.GetString("STR_EVDEZA_ASSIST"); }
        }

        public static string STR_ENTER_SESSIONID
        {
            get { return ResourceManager.GetString("STR_ENTER_SESSIONID"); }
        }

        public static string STR_ENTER_YOUR_NAME
        {
            get { return ResourceManager.GetString("STR_ENTER_YOUR_NAME"); }
        }

        public static string STR_APP_IS_UPTO_DATE
        {
            get { return ResourceManager.GetString("STR_APP_IS_UPTO_DATE"); }
        }

        public static string STR_APP_UPDATE_FAILED_MSG
        {
            get { return ResourceManager.GetString("STR_APP_UPDATE_FAILED_MSG"); }
        }
    }
}
