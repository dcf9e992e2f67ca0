using System.Configuration;

namespace App.Strings
{
    public static class UtilsProject
    {
        // String n is setting n of the program's configuration (appSettings of App.config).
        public static string GetString(int n)
        {
            return ConfigurationManager.AppSettings[n.ToString()];
        }
    }
}
