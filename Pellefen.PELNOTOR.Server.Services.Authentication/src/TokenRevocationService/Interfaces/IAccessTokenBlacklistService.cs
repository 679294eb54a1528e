/*
 * Keeps the ids of revoked access tokens until each token's own expiry.
 */
namespace Pellefen.PELNOTOR.Server.Services.TokenRevocationService.Interfaces
{
    public interface IAccessTokenBlacklistService
    {
        void AddTokenInBlacklist(Guid tokenId, DateTime validTo);
    }
}
