/*
 * Plugs the resource lock store into the timer-action interface so that each timer run removes
 * expired locks.
 */
using SolsaVan.Database;
using SolsaVan.Services;

namespace SolsaVan.ResourceLocks
{
    internal class ResourceLockTimerAction : ITimerAction
    {
        private IResourceLockDB _db;
        public string Name { get { return "Resource lock cleanup"; } }

        public ResourceLockTimerAction(IResourceLockDB db)
        {
            _db = db;
        }

        public void DoTimerAction()
        {
            // There is no exception handling here, so a failure in the store reaches whatever
            // invoked the timer action.
            _db.ClearExpiredLocks();
        }
    }
}
