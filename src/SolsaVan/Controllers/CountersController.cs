/*
 * Serves HTTP endpoints under api/v1/counters for ID counters and their timed-reset settings.
 * Plain counter definitions and increments go to ICountersDB, and timed-reset configuration goes
 * to ITimedResetCountersDB. A forced reset is looked up in the timed store and then carried out by
 * TimedResetIDCounterManager. Each write action catches only ArgumentException and turns it into a
 * 400 carrying the message, so other exception types are not handled here. Counter add, edit and
 * delete and timed edit need the Admin role, the other timed writes need any authenticated user,
 * and the read and increment actions carry no Authorize attribute.
 */
using System;
using System.Net;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;
using PriraTor.AuthorityServer.Contracts.Response;
using PriraTor.AuthorityServer.Utils;
using SolsaVan.Database;
using SolsaVan.IDCounters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NLog;

namespace SolsaVan.Controllers
{
    /// <summary>
    /// Controller for unique ID Counters
    /// </summary>
    [Route("api/v1/counters")]
    public class IDCountersController : ControllerBase
    {
        /// <summary>
        /// Static NLog logger shared by every instance of the controller.
        /// </summary>
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Store for counter definitions and for incrementing them.
        /// </summary>
        private ICountersDB _db;
        /// <summary>
        /// Store for timed-reset configuration; every timed route identifies its entry by an int
        /// ID.
        /// </summary>
        private ITimedResetCountersDB _timedResetCountersDB;
        /// <summary>
        /// Performs the actual reset; the controller only finds which timed counter to pass in.
        /// </summary>
        private TimedResetIDCounterManager _timedResetIDCounterManager;

        public IDCountersController(ICountersDB db, ITimedResetCountersDB timed_reset_counters_db, TimedResetIDCounterManager timed_reset_id_counter_manager)
        {
            _db = db;
            _timedResetCountersDB = timed_reset_counters_db;
            _timedResetIDCounterManager = timed_reset_id_counter_manager;
        }

        /// <summary>
        /// Gets a listing of all supported ID Counter Types.
        /// </summary>
        [Route("types", Name = "GetAllIDCounterTypes")]
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetAllIDCounterTypes()
        {
            _logger.Debug("CountersController: GetAllIDCounterTypes");
            // Returned exactly as the store gives it; NoStore keeps the listing from being cached
            // between calls.
            return Ok(_db.GetAllIDCounterTypes());
        }

        /// <summary>
        /// Gets a listing of all ID Counters.
        /// </summary>
        [Route("", Name = "GetAllIDCounters")]
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetAllIDCounters()
        {
            _logger.Debug("CountersController: GetAllIDCounters");
            return Ok(_db.GetAllIDCounters());
        }

        /// <summary>
        /// Adds a new counter with the permitted details
        /// </summary>
        [Route("", Name = "AddIDCounter")]
        [HttpPost]
        [Authorize(Roles = "Admin")]
        public IActionResult AddIDCounter([FromBody] IDCounter counter)
        {
            _logger.Debug("CountersController: AddIDCounter");

            try
            {
                // A body that cannot bind to IDCounter arrives as null and is rejected here before
                // the store sees it.
                if (counter == null)
                {
                    _logger.Error($"CountersController: Could not add ID Counter: The Counter provided was not formatted correctly");
                    return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not add ID Counter: The Counter provided was not formatted correctly"));
                }

                // The store's return value becomes the 200 body; an ArgumentException from the
                // store is turned into a 400 by the catch below.
                return Ok(_db.AddIDCounter(counter));
            }
            catch (ArgumentException e)
            {
                _logger.Error($"CountersController: Could not add ID Counter: {e.Message}");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not add ID Counter: {e.Message}"));
            }
        }

        /// <summary>
        /// Edits an existing counter
        /// </summary>
        [Route("", Name = "EditIDCounter")]
        [HttpPut]
        [Authorize(Roles = "Admin")]
        public IActionResult EditIDCounter([FromBody] IDCounter counter)
        {
            _logger.Debug("CountersController: EditIDCounter");

            try
            {
                // Same null guard as AddIDCounter, applied before the store is called.
                if (counter == null)
                {
                    _logger.Error($"CountersController: Could not add ID Counter: The Counter provided was not formatted correctly");
                    return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not add ID Counter: The Counter provided was not formatted correctly"));
                }

                // Whatever the store returns for the edit is passed back unchanged in the 200
                // body.
                return Ok(_db.EditIDCounter(counter));
            }
            catch (ArgumentException e)
            {
                _logger.Error($"CountersController: Could not edit ID Counter: {e.Message}");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not edit ID Counter: {e.Message}"));
            }
        }

        /// <summary>
        /// Deletes an existing ID Counter
        /// </summary>
        [Route("{idCounterID}", Name = "DeleteIDCounter")]
        [HttpDelete]
        [Authorize(Roles = "Admin")]
        public IActionResult DeleteIDCounter(string idCounterID)
        {
            _logger.Debug("CountersController: DeleteIDCounter");

            try
            {
                // Here the ID is bound from the route as a string, while the timed routes bind an
                // int; any ArgumentException from the store is reported as a 400.
                return Ok(_db.DeleteIDCounter(idCounterID));
            }
            catch (ArgumentException e)
            {
                _logger.Error($"CountersController: Could not delete ID Counter: {e.Message}");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not delete ID Counter: {e.Message}"));
            }
        }

        /// <summary>
        /// Increments the currently set ID Counter
        /// </summary>
        /// <returns>OK</returns>
        [Route("increment", Name = "IncrementIDCounter")]
        [HttpPut]
        public IActionResult IncrementIDCounter([FromBody] IDCounterIncrementRequest request)
        {
            _logger.Debug("CountersController: IncrementIDCounter");

            try
            {
                // The whole request object is forwarded; picking and advancing the counter is left
                // to the store, and its result is returned.
                return Ok(_db.IncrementIDCounter(request));
            }
            catch (ArgumentException e)
            {
                _logger.Error($"CountersController: Could not increment ID Counter: {e.Message}");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not increment ID Counter: {e.Message}"));
            }
        }

        /// <summary>
        /// Gets info about the timed reset configuration for the selected ID Counter.
        /// </summary>
        [Route("timed/{idCounterID}", Name = "GetTimedResetIDCounter")]
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetTimedResetIDCounter(int idCounterID)
        {
            _logger.Debug("CountersController: GetTimedResetIDCounter");
            // Not wrapped in a try block, so any store exception here is not converted into a 400
            // the way the write actions do it.
            return Ok(_timedResetCountersDB.GetTimedResetIDCounter(idCounterID));
        }

        /// <summary>
        /// Adds a new counter with the permitted details
        /// </summary>
        [Route("timed", Name = "AddTimedResetIDCounter")]
        [HttpPost]
        [Authorize]
        public IActionResult AddTimedResetIDCounter([FromBody] TimedResetIDCounter timedResetIDCounter)
        {
            _logger.Debug("CountersController: AddTimedResetIDCounter");

            try
            {
                // An unbindable body arrives as null and is rejected before it reaches the timed
                // store.
                if (timedResetIDCounter == null)
                {
                    _logger.Error($"CountersController: Could not add timed ID Counter: The Counter provided was not formatted correctly");
                    return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not add timed ID Counter: The Counter provided was not formatted correctly"));
                }

                // The timed store's result for the new entry is returned in the 200 body.
                return Ok(_timedResetCountersDB.AddTimedResetIDCounter(timedResetIDCounter));
            }
            catch (ArgumentException e)
            {
                _logger.Error($"CountersController: Could not AddTimedResetIDCounter: {e.Message}");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not add timed reset ID Counter: {e.Message}"));
            }
        }

        /// <summary>
        /// Triggers a reset for the given timed reset ID Counter
        /// </summary>
        [Route("timed/forcereset/{idCounterID}", Name = "ForceResetForTimedResetIDCounter")]
        [HttpPost]
        [Authorize]
        public IActionResult ForceResetForTimedResetIDCounter(int idCounterID)
        {
            _logger.Debug("CountersController: ForceResetForTimedResetIDCounter");

            try
            {
                // The timed configuration is fetched first so that the manager gets the full
                // TimedResetIDCounter rather than a bare ID; the reset's result is what the client
                // receives.
                TimedResetIDCounter ctr = _timedResetCountersDB.GetTimedResetIDCounter(idCounterID);
                return Ok(_timedResetIDCounterManager.ResetTimedIDCounter(ctr));
            }
            catch (ArgumentException e)
            {
                _logger.Error($"CountersController: Could not ForceResetForTimedResetIDCounter: {e.Message}");
                // Only an ArgumentException, from either the lookup or the reset, is turned into a
                // 400 here.
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not force reset for timed ID Counter: {e.Message}"));
            }
        }

        [Route("timed", Name = "EditTimedResetIDCounter")]
        [HttpPut]
        [Authorize(Roles = "Admin")]
        public IActionResult EditTimedResetIDCounter([FromBody] IDCounterModel counterModel)
        {
            _logger.Debug("CountersController: EditTimedResetIDCounter");

            try
            {
                // The base counter is updated before its timed-reset settings, and the result of
                // this call is discarded. If the timed edit then throws, this first edit has
                // already been made when the 400 is sent.
                _db.EditIDCounter(counterModel.Counter);
                // Only the timed store's edit result is returned to the client.
                return Ok(_timedResetCountersDB.EditTimedResetIDCounter(counterModel.TimedResetIDCounter));
            }
            catch (ArgumentException e)
            {
                _logger.Error($"CountersController: Could not EditTimedResetIDCounter: {e.Message}");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not edit timed reset ID Counter: {e.Message}"));
            }
        }

        [Route("timed/{idCounterID}", Name = "DeleteTimedResetIDCounter")]
        [HttpDelete]
        [Authorize]
        public IActionResult DeleteTimedResetIDCounter(int idCounterID)
        {
            _logger.Debug("CountersController: DeleteTimedResetIDCounter");

            try
            {
                // Only the timed-reset entry is removed through the timed store; this action does
                // not touch the base counter in ICountersDB.
                return Ok(_timedResetCountersDB.DeleteTimedResetIDCounter(idCounterID));
            }
            catch (ArgumentException e)
            {
                _logger.Error($"CountersController: Could not DeleteTimedResetIDCounter: {e.Message}");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not delete timed reset ID Counter: {e.Message}"));
            }
        }
    }
}
