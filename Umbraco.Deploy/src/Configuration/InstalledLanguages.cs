/*
 * Resolves an ISO code to a CultureInfo by scanning every culture known to the runtime for one
 * whose name equals the code exactly.
 */
using System.Globalization;
using System.Linq;

namespace Umbraco.Deploy.Configuration
{
    public class InstalledLanguages : IProvideInstalledLanguages
    {
        public CultureInfo GetByIsoCode(string isoCode)
        {
            try
            {
#pragma warning disable IDE0067 // Dispose objects before losing scope - cultures are cached
                // The invariant culture's empty name is skipped. Matching is case-sensitive, a new
                // CultureInfo is built for the match, and null comes back when nothing matches.
                return CultureInfo.GetCultures(CultureTypes.AllCultures)
                    .Where(x => string.IsNullOrEmpty(x.Name) == false
                                && x.Name.Equals(isoCode))
                    .Select(x => new CultureInfo(x.Name))
                    .SingleOrDefault();
#pragma warning restore IDE0067 // Dispose objects before losing scope
            }
            catch (CultureNotFoundException)
            {
                // Returns null as well if building the matched culture throws
                // CultureNotFoundException.
                return null;
            }
        }
    }
}
