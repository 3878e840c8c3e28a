namespace Melrezo.Client.Models
{
    using System;
    using System.Collections.Generic;

    public enum PackageType
    {
        Dotnet,
        Npm,
        Executable,
    }

    /// <summary>This node, as the API knows it once connected.</summary>
    public class Node
    {
        public Guid Id { get; set; }
        public string Organization { get; set; }
        public string Cluster { get; set; }
    }

    public class AssignedInstance
    {
        public Guid InstanceId { get; set; }
    }

    /// <summary>The runs assigned to this node, or a request to shut down.</summary>
    public class Assignment
    {
        public bool IsShutdownRequested { get; set; }
        /// <summary>
        /// Defaults to empty, so an answer that leaves out instances can be enumerated with no null
        /// check.
        /// </summary>
        public IEnumerable<AssignedInstance> Instances { get; set; } = [];
    }

    /// <summary>A run that this node acquired: the package and job to run, and the job's config.</summary>
    public class AcquiredInstance
    {
        public Guid InstanceId { get; set; }
        /// <summary>
        /// When true, RunJob sends only an abort event and neither installs nor starts anything.
        /// </summary>
        public bool IsCancelledOrTerminated { get; set; }
        public string PackageOrg { get; set; }
        public string PackageId { get; set; }
        public string PackageVersion { get; set; }
        public string JobType { get; set; }
        public string Config { get; set; }
        public string Environment { get; set; }
    }
}
