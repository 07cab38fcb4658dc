// Stand-in for the host CMS: the selectors of deploy ranges.
namespace Umbraco.Core
{
    public static partial class Constants
    {
        /// <summary>
        /// The selectors of the ranges that deploy takes (the same values as those of <see cref="UdiRange"/>).
        /// </summary>
        public static class DeploySelector
        {
            public const string This = UdiRange.SelectorThis;

            public const string ThisAndDescendants = UdiRange.SelectorThisAndDescendants;
        }
    }
}
