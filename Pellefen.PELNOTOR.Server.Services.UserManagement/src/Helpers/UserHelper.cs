/*
 * Converts users between the storage record and the model, copying each field one to one, password
 * hash included.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.Users;
using Pellefen.PELNOTOR.Server.Models.Users;

namespace Pellefen.PELNOTOR.Server.Services.UserManagement.Helpers;

public static class UserHelper
{
    /// <summary>
    /// The int GroupId is cast to UserRoles without a range check, so any stored number passes
    /// through.
    /// </summary>
    public static User ToEntity(this UserDto dto)
    {
        return new User
        {
            Id = dto.Id,
            GroupId = (UserRoles)dto.GroupId,
            UserName = dto.UserName,
            Password = dto.Password,
            Login = dto.Login
        };
    }
    /// <summary>
    /// Reads model.Id.Value, so the model must carry an Id or the call throws.
    /// </summary>
    public static UserDto ToDto(this User model)
    {
        return new()
        {
            Id = model.Id.Value,
            GroupId = (int)model.GroupId,
            UserName = model.UserName,
            Password = model.Password,
            Login = model.Login
        };
    }
    /// <summary>
    /// Takes the Id from the argument and ignores model.Id.
    /// </summary>
    public static UserDto ToDto(this User model, Guid id)
    {
        return new()
        {
            Id = id,
            GroupId = (int)model.GroupId,
            UserName = model.UserName,
            Password = model.Password,
            Login = model.Login
        };
    }
}
