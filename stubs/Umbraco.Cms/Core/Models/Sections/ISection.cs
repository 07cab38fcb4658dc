// Stand-in for the host CMS: the sections of the back-office.
namespace Umbraco.Core.Models.Sections
{
    /// <summary>
    /// A section of the back-office.
    /// </summary>
    public interface ISection
    {
        string Alias { get; }

        string Name { get; }
    }
}
