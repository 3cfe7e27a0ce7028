/*
 * Exposes resource locks under api/v1/locks, passing each claim's resource, ID, user and machine
 * to the injected IResourceLockDB. Single and many-item claims are tried one at a time, while
 * lock-all hands the whole list to the store as one claim that succeeds or fails for every item.
 * Successful claims are sent back with Locked set and with Created and Expires stamped by the
 * controller from the current UTC time and each claim's Length in seconds.
 */
using PriraTor.AuthorityServer.Contracts.Models;
using SolsaVan.Database;
using SolsaVan.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NLog;
using System.Collections.Generic;

namespace SolsaVan.Controllers
{
    [Route("api/v1/locks")]
    public class ResourceLocksController : ControllerBase
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly IResourceLockDB _db;
        private readonly ServerSettings _settings;

        public ResourceLocksController(ServerSettings settings, IResourceLockDB db)
        {
            _settings = settings;
            _db = db;
        }

        [HttpGet, Route("", Name = "GetAllLocks"), Authorize]
        [ResponseCache(Location = ResponseCacheLocation.Client, NoStore = true)]
        public IActionResult GetAllLocks()
        {
            _logger.Debug("GetAllLocks");
            return Ok(_db.GetAllLocks(false));
        }

        [HttpPost, Route("lock", Name = "LockOne")]
        public IActionResult LockOne([FromBody]ResourceLockData claim)
        {
            _logger.Debug("LockOne");
            // These times are set here rather than read back from the store; for example, Length
            // 300 gives an Expires five minutes after now.
            if (_db.ClaimLock(claim.Resource, claim.ID, claim.User, claim.Machine, claim.Length))
            {
                claim.Locked = true;
                claim.Created = System.DateTime.UtcNow;
                claim.Expires = System.DateTime.UtcNow.AddSeconds(claim.Length);
                // The empty location gives a 201 with the claim itself in the body.
                return Created("", claim);
            }

            claim.Locked = false;
            // A refused claim is still echoed back, with Locked false, under 403.
            return StatusCode(403, claim);
        }

        [HttpPost, Route("release", Name = "ReleaseLock")]
        public IActionResult ReleaseLock([FromBody]ResourceLockData claim)
        {
            _logger.Debug("ReleaseLock");
            if (_db.ReleaseLock(claim.Resource, claim.ID, claim.User, claim.Machine))
            {
                return Ok();
            }
            return StatusCode(403);
        }

        [HttpPost, Route("lock-many", Name = "LockMany")]
        public IActionResult LockMany([FromBody]List<ResourceLockData> claims)
        {
            // A missing body is treated as an empty list, so the call returns 200 with an empty
            // array.
            if (claims == null)
            {
                claims = new List<ResourceLockData>();
                _logger.Warn("LockMany: no claims in list");
            }
            else
            {
                _logger.Debug("LockMany: {0}", claims.Count);
            }

            // Claims are independent, so some may lock while others do not; the reply is always
            // 200, and callers must check Locked on each item.
            foreach (var claim in claims)
            {
                if (_db.ClaimLock(claim.Resource, claim.ID, claim.User, claim.Machine, claim.Length))
                {
                    claim.Locked = true;
                    claim.Created = System.DateTime.UtcNow;
                    claim.Expires = System.DateTime.UtcNow.AddSeconds(claim.Length);
                }
                else
                {
                    claim.Locked = false;
                }
            }
            return Ok(claims);
        }

        [HttpPost, Route("lock-all", Name = "LockAll")]
        public IActionResult LockAll([FromBody]List<ResourceLockData> claims)
        {
            if (claims == null)
            {
                claims = new List<ResourceLockData>();
                _logger.Warn("LockAll: no claims in list");
            }
            else
            {
                _logger.Debug("LockAll: {0}", claims.Count);
            }

            // The store decides for the list as a whole, so every item is marked with the same
            // outcome and failure gives 403.
            if (_db.ClaimAllLocks(claims))
            {
                foreach (var claim in claims)
                {
                    claim.Locked = true;
                    claim.Created = System.DateTime.UtcNow;
                    claim.Expires = System.DateTime.UtcNow.AddSeconds(claim.Length);
                }

                return Ok(claims);
            }
            else
            {
                foreach (var claim in claims)
                {
                    claim.Locked = false;
                }

                return StatusCode(403, claims);
            }

        }

        [HttpPost, Route("release-many", Name = "ReleaseMany")]
        public IActionResult ReleaseMany([FromBody]List<ResourceLockData> locks)
        {
            if (locks == null)
            {
                locks = new List<ResourceLockData>();
                _logger.Warn("ReleaseMany: no locks in list");
            }
            else
            {
                _logger.Debug("ReleaseMany: {0}", locks.Count);
            }

            foreach (var claim in locks)
            {
                // Return values are ignored, so the reply is 200 even when some locks were not
                // released.
                _db.ReleaseLock(claim.Resource, claim.ID, claim.User, claim.Machine);
            }

            return Ok();
        }
    }
}
