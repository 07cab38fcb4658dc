/*
 * Checks that DeployComponent.ValidateVersions throws InvalidOperationException naming the
 * required version when it exceeds the running Umbraco version, and returns quietly when the two
 * are equal.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Semver;
using Umbraco.Core.Configuration;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    public class StartTests
    {
        [Fact]
        public void Version_check_refuses_a_host_below_the_minimum()
        {
            var host = UmbracoVersion.SemanticVersion;
            // This is always one major version above the host: a host at 8.6.1 gives 9.0.0.
            var above = new SemVersion(host.Major + 1, 0, 0);

            var e = Assert.Throws<InvalidOperationException>(() => DeployComponent.ValidateVersions(new SemVersion(4, 8, 0), above));
            Assert.Contains("requires ≥ " + above, e.Message);

            DeployComponent.ValidateVersions(new SemVersion(4, 8, 0), host);
        }
    }
}
