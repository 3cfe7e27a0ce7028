/*
 * Resets timed ID counters whose reset date has passed by archiving each counter's table through
 * SqliteAuthorityDB and moving the timed record's reset date forward.
 * UpdateExpiredTimedResetIDCounters compares each record with the UTC clock and hands due ones to
 * ResetTimedIDCounter. That method sets the counter back to its original value, archives it,
 * counts the reset and saves the next reset date still to come.
 */
using System;
using NLog;
using PriraTor.AuthorityServer.Contracts.Models;
using SolsaVan.Database;

namespace SolsaVan.IDCounters
{
    /// <summary>
    ///     Resets timed reset ID counters: archives the counter's table and restarts it at its original value
    /// </summary>
    public class TimedResetIDCounterManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly SqliteAuthorityDB _db;

        public TimedResetIDCounterManager(SqliteAuthorityDB db)
        {
            _db = db;
        }

        /// <summary>
        ///     Resets every timed reset ID counter whose reset date has passed
        /// </summary>
        public void UpdateExpiredTimedResetIDCounters()
        {
            // An exception from one counter, such as an unknown period, ends the loop, so later
            // counters wait for the next call.
            foreach (var timed_counter in _db.GetAllTimedResetIDCounters())
            {
                if (timed_counter.ResetDate <= DateTime.UtcNow)
                {
                    ResetTimedIDCounter(timed_counter);
                }
            }
        }

        public TimedResetIDCounter ResetTimedIDCounter(TimedResetIDCounter timed_counter)
        {
            var counter = _db.GetIDCounter(timed_counter.IDCounterID.ToString());
            // The code treats an ID of 0 as a missing counter.
            if (counter.ID == 0)
            {
                throw new ArgumentException("No such ID counter: " + timed_counter.IDCounterID);
            }

            _logger.Info("Resetting timed ID counter '{0}' to {1}", counter.CounterName, timed_counter.OriginalValue);
            // This is set before archiving so that the counter the archive returns starts from the
            // original value.
            counter.CurrentValue = timed_counter.OriginalValue;
            var new_counter = _db.ArchiveIDCounterTable(counter) ?? throw new ArgumentException("Could not archive the table of ID counter: " + counter.CounterName);

            // The timed record is read again by the ID of the counter the archive returned, and
            // that copy is the one counted and saved.
            timed_counter = _db.GetTimedResetIDCounter(new_counter.ID);
            timed_counter.ResetCount++;
            do // on to the next reset date still to come, so that a late reset is not repeated
            {
                // For a daily counter due two and a half days ago, the loop steps three times and
                // stops at the first date after now.
                timed_counter.ResetDate = NextResetDate(timed_counter.ResetDate, timed_counter.ResetPeriod);
            } while (timed_counter.ResetDate <= DateTime.UtcNow);
            return _db.EditTimedResetIDCounter(timed_counter);
        }

        private static DateTime NextResetDate(DateTime reset_date, string reset_period)
        {
            switch (reset_period)
            {
                case "Daily": return reset_date.AddDays(1);
                case "Weekly": return reset_date.AddDays(7);
                // AddMonths caps at the month's end, so a reset on the 31st moves to the 30th or
                // earlier and then keeps that smaller day.
                case "Monthly": return reset_date.AddMonths(1);
                case "Yearly": return reset_date.AddYears(1);
                // Period names must match exactly, including case.
                default: throw new ArgumentException("Unknown reset period: " + reset_period);
            }
        }
    }
}
