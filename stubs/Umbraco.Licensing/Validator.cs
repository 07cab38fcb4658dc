// Stand-in for the host's licence validator (Umbraco.Licensing). It holds no key check of its
// own: every licence is refused, whatever the product name, parameters, settings or date.
namespace Umbraco.Licensing
{
    public enum ValidationState
    {
        NoLicense
    }

    public class Validator
    {
        public Validator(string productName, string licenseParameters)
        {
        }

        public ValidationState ValidationState => ValidationState.NoLicense;

        public bool IsValid()
        {
            return false;
        }
    }
}
