/*
 * Resolves file types by entity type. A type matches when its own class, not a base class, carries
 * a FileUdiAttribute whose EntityType equals the string exactly, with case counting. The indexer
 * throws InvalidEntityTypeException when nothing matches, while Contains runs the same test and
 * returns false instead.
 */
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Files
{
    public class FileTypeCollection : BuilderCollectionBase<IFileType>, IFileTypeCollection
    {
        public FileTypeCollection(IEnumerable<IFileType> items)
            : base(items)
        { }

        public IFileType this[string entityType]
        {
            get
            {
                // If several types match, the first one in collection order wins.
                var ft = this.FirstOrDefault(x => x.GetType().GetCustomAttributes<FileUdiAttribute>(false)
                    .Any(a => a.EntityType == entityType));
                if (ft is null)
                {
                    throw new InvalidEntityTypeException($"Unexpected entity type \"{entityType}\".");
                }

                return ft;
            }
        }

        public bool Contains(string entityType)
            => this.FirstOrDefault(x => x.GetType().GetCustomAttributes<FileUdiAttribute>(false).Any(a => a.EntityType == entityType)) != null;
    }
}
