// Stand-in for the host CMS: the steps of one installation, as the installer hands them out.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Umbraco.Web.Install.Models
{
    /// <summary>
    /// One installation: its id and the steps to run.
    /// </summary>
    [DataContract(Name = "installSetup", Namespace = "")]
    public class InstallSetup
    {
        [DataMember(Name = "installId")]
        public Guid InstallId { get; } = Guid.NewGuid();

        [DataMember(Name = "steps")]
        public IEnumerable<InstallSetupStep> Steps { get; set; }
    }
}
