using System;
using Newtonsoft.Json;
using Umbraco.Core;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// A udi together with the options that apply when deploying the item it identifies.
    /// </summary>
    public class UdiWithOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UdiWithOptions"/> class with default options.
        /// </summary>
        public UdiWithOptions(Udi udi)
            : this(udi, new DeployItemOptions())
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UdiWithOptions"/> class for a culture and a release date.
        /// </summary>
        /// <remarks>
        /// <para>A null or empty culture means all cultures: the release date then applies to the whole item.</para>
        /// </remarks>
        public UdiWithOptions(Udi udi, string culture, DateTime? releaseDate)
            : this(udi)
        {
            if (string.IsNullOrEmpty(culture))
                Options.ReleaseDate = releaseDate;
            else
                Options.AddCulture(culture, releaseDate);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UdiWithOptions"/> class with options.
        /// </summary>
        [JsonConstructor]
        public UdiWithOptions(Udi udi, DeployItemOptions options)
        {
            Udi = udi ?? throw new ArgumentNullException(nameof(udi));
            Options = options ?? new DeployItemOptions();
        }

        /// <summary>
        /// Gets the udi.
        /// </summary>
        public Udi Udi { get; }

        /// <summary>
        /// Gets the options.
        /// </summary>
        public DeployItemOptions Options { get; }

        /// <inheritdoc />
        public override string ToString() => Udi.ToString();
    }
}
