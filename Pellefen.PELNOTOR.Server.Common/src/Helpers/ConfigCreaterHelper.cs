/*
 * Writes a default settings file next to the application binaries. An existing file is left
 * untouched and false is returned. Otherwise a GeneralAppSettings with default sections and empty
 * connection fields is saved through ConfigSerializer, blocking until the write finishes, and true
 * is returned.
 */
using Pellefen.PELNOTOR.Server.Models.Settings;

namespace Pellefen.PELNOTOR.Server.Common.Helpers
{
    public static class ConfigCreaterHelper
    {
        public static bool CreateConfigurationFile(string configName)
        {
            var path = Path.Combine(AppContext.BaseDirectory, configName);

            if (File.Exists(path)) return false;

            var settings = new GeneralAppSettings 
            {
                AppSettings = new AppSettings(),
                Authentication = new AuthenticationSettings(),
                ConnectionStrings = new DbConnectionSettings
                {
                    Database = string.Empty,
                    Password = string.Empty,
                    UserId = string.Empty,
                    Host = string.Empty,
                    Port = string.Empty
                }
            };

            var serializer = new ConfigSerializer<GeneralAppSettings>(path);
            serializer.Save(settings).GetAwaiter().GetResult();
            return true;
        }
    }
}
