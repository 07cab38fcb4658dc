// Stand-in for the host CMS: the instructions posted to the installer for one installation.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace Umbraco.Web.Install.Models
{
    /// <summary>
    /// The instructions for the steps of an installation, by step name.
    /// </summary>
    [DataContract(Name = "installInstructions", Namespace = "")]
    public class InstallInstructions
    {
        [DataMember(Name = "instructions")]
        public IDictionary<string, JToken> Instructions { get; set; } = new Dictionary<string, JToken>();

        [DataMember(Name = "installId")]
        public Guid InstallId { get; set; }
    }
}
