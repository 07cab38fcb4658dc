// Stand-in for the host CMS: a difference found when comparing two artifacts.
namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// A difference between two artifacts: a title, and an optional text and category.
    /// </summary>
    public class Difference
    {
        public Difference(string title, string text = null, string category = null)
        {
            Title = title;
            Text = text;
            Category = category;
        }

        public string Title { get; set; }

        public string Text { get; set; }

        public string Category { get; set; }

        public override string ToString()
        {
            var s = Title;
            if (!string.IsNullOrWhiteSpace(Category)) s += " (" + Category + ")";
            if (!string.IsNullOrWhiteSpace(Text)) s += ": " + Text;
            return s;
        }
    }

    /// <summary>
    /// The direction of a conversion: from a local value to an artifact value, or back.
    /// </summary>
    public enum Direction
    {
        ToArtifact,
        FromArtifact
    }
}
