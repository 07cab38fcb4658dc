/*
 * Reports a fixed licence status string and always treats the licence as valid.
 */
namespace Umbraco.Deploy.Cloud
{
    internal class CloudLicencing : ILicensing
    {
        public string Status => "ValidLicenseByUmbracoCloud";

        public bool IsValid() => true;
    }
}
