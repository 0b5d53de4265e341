namespace CustomerPluginApp.Properties
{
    using System.Globalization;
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

        public static CultureInfo Culture { get; set; }

        public static string STR_CX_PLUGIN
        {
            get { return ResourceManager.GetString("STR_CX_PLUGIN", Culture); }
        }

        public static string STR_EVDEZA_ASSIST
        {
            get { return ResourceManager.GetString("STR_EVDEZA_ASSIST", Culture); }
        }

        public static string STR_ENTER_SESSIONID
        {
            get { return ResourceManager.GetString("STR_ENTER_SESSIONID", Culture); }
        }

        public static string STR_ENTER_YOUR_NAME
        {
            get { return ResourceManager.GetString("STR_ENTER_YOUR_NAME", Culture); }
        }

        public static string STR_APP_IS_UPTO_DATE
        {
            get { return ResourceManager.GetString("STR_APP_IS_UPTO_DATE", Culture); }
        }

        public static string STR_APP_UPDATE_FAILED_MSG
        {
            get { return ResourceManager.GetString("STR_APP_UPDATE_FAILED_MSG", Culture); }
        }
    }
}
