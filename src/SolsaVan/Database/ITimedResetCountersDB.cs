/*
 * Declares create, read, update and delete for timed-reset ID counters; add and edit return a
 * TimedResetIDCounter, while delete takes the numeric id and returns a bool.
 */
using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;

namespace SolsaVan.Database
{
    public interface ITimedResetCountersDB
    {
        IList<TimedResetIDCounter> GetAllTimedResetIDCounters();
        TimedResetIDCounter GetTimedResetIDCounter(int id_counter_id);
        TimedResetIDCounter AddTimedResetIDCounter(TimedResetIDCounter timed_reset_id_counter);
        TimedResetIDCounter EditTimedResetIDCounter(TimedResetIDCounter timed_reset_id_counter);
        bool DeleteTimedResetIDCounter(int id_counter_id);
    }
}
