/*
 * Groups the application, authentication and database connection settings. All three are required
 * when an instance is constructed.
 */
namespace Pellefen.PELNOTOR.Server.Models.Settings;

public class GeneralAppSettings
{
    public required AppSettings AppSettings { get; set; }
    public required AuthenticationSettings Authentication { get; set; }
    public required DbConnectionSettings ConnectionStrings { get; set; }
}
