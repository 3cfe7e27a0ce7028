#region

using SolsaVan.Database;
using SolsaVan.Licensing;
using SolsaVan.Services;

#endregion

namespace SolsaVan.IDCounters
{
    /// <summary>
    ///     A background action for the <see cref="TimerManager" /> to perform updates on any expired timed reset ID
    ///     counters
    /// </summary>
    class IDCountersTimerAction : ITimerAction
    {
        private readonly ICountersDB _db;
        private readonly TimedResetIDCounterManager _manager;

        /// <summary>
        ///     Gets the name of the action - as used in logging
        /// </summary>
        /// <value>The name.</value>
        public string Name => "Resetting timed ID Counters";
        
        /// <summary>
        ///     Initializes a new instance of the <see cref="IDCountersTimerAction" /> class.
        /// </summary>
        /// <param name="db">The database to update timed reset ID counters</param>
        /// <param name="manager">The timed reset ID counter manager</param>
        public IDCountersTimerAction(ICountersDB db, TimedResetIDCounterManager manager)
        {
            // Both dependencies are stored as given with no null check, so a null manager only
            // fails when the timer first fires.
            _db = db;
            _manager = manager;
        }
        
        /// <summary>
        ///     Performs the updates on any expired timed reset ID counters
        /// </summary>
        public void DoTimerAction()
        {
            // The manager decides which counters have expired and resets them. This action only
            // triggers that each time the TimerManager runs it.
            _manager.UpdateExpiredTimedResetIDCounters();
        }
    }
}
