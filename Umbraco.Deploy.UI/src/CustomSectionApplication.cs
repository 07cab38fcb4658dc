using umbraco.businesslogic;
using umbraco.interfaces;

namespace Umbraco.Deploy.UI
{
    /// <summary>
    /// Application definition
    /// </summary>
    [Application("deploy", "Deploy", "icon-car", 15)]
    public class CustomSectionApplication : IApplication
    {
    }
}
