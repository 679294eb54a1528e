/*
 * User account with a login, a display name and a role held in GroupId. The password is left out
 * of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace Pellefen.PELNOTOR.Server.Models.Users;

public sealed class User : AbstractUniqueEntity
{
    public required string Login { get; set; }

    [JsonIgnore] public string? Password { get; set; }

    public required string UserName { get; set; }

    public UserRoles GroupId { get; set; }
}
