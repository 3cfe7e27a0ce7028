using PriraTor.AuthorityServer.Contracts.Models;
using SolsaVan.Licensing;
using System;
using System.Collections.Generic;

namespace SolsaVan.Database
{
    public interface ILicensingDB
    {
        // The LicenseFiles are a description of a file. Which pool is being used? How many seats?

        /// <summary>
        /// Get all of the license files from the database
        /// </summary>
        IList<LicenseFile> GetAllLicenseFiles();

        /// <summary>
        /// Get all the clients from a license files pool index.
        /// </summary>
        /// <param name="pool_index">Specific pool index to get clients for</param>
        IList<ClientDetails> GetAllLicenseFileClients(int pool_index);

        /// <summary>
        /// Add a license file object to the database
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="mod_date"></param>
        /// <param name="license_text"></param>
        /// <param name="seat_count"></param>
        bool AddLicenseFile(string filename, DateTime mod_date, string license_text, int seat_count);

        /// <summary>
        /// Update an existing license file, with changed seat count or changed mod date
        /// </summary>
        /// <param name="licenseFile"></param>
        /// <param name="newSeatcount"></param>
        bool UpdateLicenseFile(LicenseFile licenseFile, int newSeatcount);

        /// <summary>
        /// Delete a license file from the database using the filename as the key.
        /// This will take all the license pools with it, so all related Client details will be lost
        /// </summary>
        /// <param name="filename"></param>
        bool DeleteLicenseFile(string filename);



        // The LicensePools details each set of seats for a single license.
        // One file could describe one pool, or 100 pools!

        /// <summary>
        /// Get all the license pools from the database
        /// </summary>
        IList<LicensePool> GetAllLicensePools();

        /// <summary>
        /// Get a single license file
        /// </summary>
        /// <param name="filename"></param>
        LicenseFile GetLicenseFile(string filename);

        /// <summary>
        /// Add a license pool to the database. Set the license file if it is linked to one
        /// </summary>
        /// <param name="pool_name"></param>
        /// <param name="license_file_name"></param>
        /// <param name="license_count"></param>
        /// <param name="notes"></param>
        LicensePool AddLicensePool(string pool_name, string license_file_name, int license_count, string notes);

        /// <summary>
        /// Updaet a license pool
        /// </summary>
        /// <param name="license_pool"></param>
        LicensePool UpdateLicensePool(LicensePool license_pool);

        /// <summary>
        /// Delete a license pool
        /// </summary>
        /// <param name="pool_index"></param>
        bool DeleteLicensePool(int pool_index);

        /// <summary>
        /// Get the machine names registered in a license pool, including their repsective id. This is so a program can log in under a given name.
        /// </summary>
        /// <param name="pool_index"></param>
        IList<Machine> GetMachinesInPool(int pool_index);


        // Machines are added to a license pool to keep track of seats used
        // A license pool details how many seats are available for a given license file
        // A machine will be assigned a seat if there is one free

        /// <summary>
        /// Add a machine to a specified pool
        /// </summary>
        /// <param name="machine_name"></param>
        /// <param name="pool_index"></param>
        Machine AddMachine(string machine_name, int pool_index);

        /// <summary>
        /// Delete all machines
        /// </summary>
        /// <param name="pool_index"></param>
        bool DeleteAllMachinesInPool(int pool_index);

        /// <summary>
        /// Delete a machine from a pool
        /// </summary>
        /// <param name="pool_index"></param>
        /// <param name="machine_name"></param>
        bool DeleteMachine(int pool_index, string machine_name);



        /// <summary>
        /// Mark a license file as missing, so we dont do look ups
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="missing"></param>
        bool MarkLicenseFileAsMissing(string filename, bool missing = true);

        /// <summary>
        /// Marks a licens file as changed so that is reloaded...
        /// </summary>
        /// <param name="filename"></param>
        bool MarkLicenseFileAsChanged(string filename);



        /// <summary>
        /// Get All On Hold Machines
        /// </summary>
        IList<OnHoldEntry> GetAllOnHoldMachines();

        OnHoldEntry PutMachineOnHold(string machine_name, DateTimeOffset release_date);

        bool RemoveMachineFromHold(string machine_name);
    }
}
