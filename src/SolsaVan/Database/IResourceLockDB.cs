using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;

namespace SolsaVan.Database
{
    public interface IResourceLockDB
    {
        /// <summary>
        /// Get all the locks currently claimed
        /// </summary>
        IList<ResourceLockData> GetAllLocks(bool include_expired_locks = false);
        
        /// <summary>
        /// Claim a lock on a given resource
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="resource_id"></param>
        /// <param name="user"></param>
        /// <param name="machine"></param>
        /// <param name="length_seconds"></param>
        bool ClaimLock(string resource, string resource_id, string user, string machine, int length_seconds);
        /// <summary>
        /// Claim locks on all the given resources
        /// </summary>
        /// <param name="claims"></param>
        bool ClaimAllLocks(List<ResourceLockData> claims);
        
        /// <summary>
        /// Release a lock on a resource you have the lock on.
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="resource_id"></param>
        /// <param name="user"></param>
        /// <param name="machine"></param>
        bool ReleaseLock(string resource, string resource_id, string user, string machine);

        /// <summary>
        /// Delete anything that falls outside the time threshold
        /// </summary>
        int ClearExpiredLocks();
    }
}
