/*
 * In-memory store of revoked access token ids, registered as a singleton. Each id is kept until
 * the token's own ValidTo; ids past it are dropped on the next addition.
 */
using System.Collections.Concurrent;
using Pellefen.PELNOTOR.Server.Services.TokenRevocationService.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.TokenRevocationService.Implementations
{
    public class AccessTokenBlacklistService : IAccessTokenBlacklistService
    {
        private readonly ConcurrentDictionary<Guid, DateTime> _revokedTokens = new();

        public void AddTokenInBlacklist(Guid tokenId, DateTime validTo)
        {
            foreach (var expired in _revokedTokens.Where(t => t.Value <= DateTime.UtcNow))
                _revokedTokens.TryRemove(expired.Key, out _);

            _revokedTokens[tokenId] = validTo;
        }
    }
}
