/*
 * Maps deployment artifacts to files in the site's ~/data/revision folder, creating that folder
 * when it is missing. File names join the entity type and the identifier with "__" and end in
 * ".uda", and the virtual path is cut from the physical path.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Disk
{
    public class ArtifactFileSystem : IArtifactFileSystem
    {
        private static char[] _invalidChars;

        public virtual string GetArtifactFileName(Udi udi)
        {
            // The "N" format gives 32 hex digits with no hyphens, so the name has no separators to
            // clean.
            if (udi is GuidUdi guidUdi)
                return guidUdi.EntityType + "__" + guidUdi.Guid.ToString("N") + ".uda";

            var strUdi = udi as StringUdi;
            if (strUdi == null)
                throw new ArgumentException("Udi could not be parsed as guid or string udi.");

            // The set of disallowed characters is built when the first string udi is handled, then
            // kept in the static field.
            if (_invalidChars == null)
                _invalidChars = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).Distinct().ToArray();
            // Each disallowed character in the id becomes '_', so an id "a/b" gives the name part
            // "a_b".
            return udi.EntityType + "__" + strUdi.Id.ReplaceMany(_invalidChars, '_') + ".uda";
        }

        public virtual string GetArtifactFilePath(IArtifact artifact)
        {
            var folder = GetArtifactDirectory();
            var file = GetArtifactFileName(artifact.Udi);

            return Path.Combine(folder, file);
        }

        public virtual string GetArtifactVirtualFilePath(IArtifact artifact)
        {
            var path = GetArtifactFilePath(artifact).Replace("\\", "/");
            // This takes the path from its last "/data/" onward and prefixes "~", e.g.
            // "~/data/revision/x.uda".
            var i = path.LastIndexOf("/data/", StringComparison.InvariantCultureIgnoreCase);
            return "~" + path.Substring(i, path.Length - i);
        }

        private static string GetArtifactDirectory()
        {
            var folder = HostingEnvironment.MapPath("~/data/revision");
            // MapPath gives null when no hosting environment can map the path.
            if (folder == null)
                throw new DirectoryNotFoundException("Artifact directory could not be mapped.");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return folder;
        }
    }
}
