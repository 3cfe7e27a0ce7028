/*
 * Declares the storage contract for ID counters and their types. Counters are addressed by a
 * string ID and advanced through an increment request.
 */
using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;

namespace SolsaVan.Database
{
    public interface ICountersDB
    {
        IList<IDCounter> GetAllIDCounters();

        IList<IDCounterType> GetAllIDCounterTypes();

        IDCounter GetIDCounter(string idCounterID);

        IDCounter IncrementIDCounter(IDCounterIncrementRequest request);

        IDCounter AddIDCounter(IDCounter counter);

        IDCounter EditIDCounter(IDCounter counter);

        bool DeleteIDCounter(string counterID);

        /// <summary>
        /// Removes expired entries in bulk and reports no count.
        /// </summary>
        void ClearExpiredIDCounterEntries();
    }
}
