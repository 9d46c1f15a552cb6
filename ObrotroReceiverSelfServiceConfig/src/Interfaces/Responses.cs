/*
 * Defines the plain result types for enumerating, installing and uninstalling applications. Each
 * response holds sequences of per-item results together with error strings and a time stamp. Each
 * per-item result carries ids, a Success/Failed status and a message.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// All four status enums put Success at 0, so a status field left at its default reads Success.
    /// </summary>
    public enum EnumerationResult
    {
        Success,
        Failed
    }

    public enum InstallStatus
    {
        Success,
        Failed
    }

    public enum UninstallStatus
    {
        Success,
        Failed
    }

    public enum StoreStatus
    {
        Success,
        Failed
    }

    public class AvailableApplication
    {
        public String Id { get; set; }
        public String InternalId { get; set; }
    }

    /// <summary>
    /// Same members as AvailableApplication, but a separate type.
    /// </summary>
    public class InstalledApplication
    {
        public String Id { get; set; }
        public String InternalId { get; set; }
    }

    public class Store
    {
        public String Id { get; set; }
        public StoreStatus Status { get; set; }
        public String Message { get; set; }
    }

    /// <summary>
    /// None of the sequences is initialised, so each stays null until it is assigned.
    /// </summary>
    public class EnumerationResponse
    {
        public IEnumerable<AvailableApplication> AvailableApplications { get; set; }
        public IEnumerable<InstalledApplication> InstalledApplications { get; set; }
        public IEnumerable<Store> Stores { get; set; }
        public IEnumerable<String> Errors { get; set; }
        public DateTime Time { get; set; }
    }

    public class InstallResult
    {
        public String Id { get; set; }
        public String InternalId { get; set; }
        public InstallStatus Status { get; set; }
        public String Message { get; set; }
    }

    public class InstallResponse
    {
        public IEnumerable<InstallResult> InstallResults { get; set; }
        public IEnumerable<String> Errors { get; set; }
        public DateTime Time { get; set; }
    }

    public class UninstallResult
    {
        public String Id { get; set; }
        public String InternalId { get; set; }
        public UninstallStatus Status { get; set; }
        public String Message { get; set; }
    }

    public class UninstallResponse
    {
        public IEnumerable<UninstallResult> UninstallResults { get; set; }
        public IEnumerable<String> Errors { get; set; }
        public DateTime Time { get; set; }
    }
}
