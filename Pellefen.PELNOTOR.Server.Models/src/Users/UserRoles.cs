/*
 * Access levels ReadOnly, Editor and Admin, which take the values 0, 1 and 2 in declaration order.
 */
namespace Pellefen.PELNOTOR.Server.Models.Users;

public enum UserRoles
{
    ReadOnly,
    Editor,
    Admin,
}
