/*
 * Holds the name, type and file paths of a file found on disk, and turns a null file list into an
 * empty sequence, so Files is never null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Deploy.Disk
{
    // represents a file found on the disk
    public class DiskFileReference
    {
        public DiskFileReference(string name, string type, IEnumerable<string> files)
        {
            Type = type;
            Name = name;
            Files = files ?? Enumerable.Empty<string>();
        }

        public string Type { get; }

        public string Name { get; }

        public IEnumerable<string> Files { get; }
    }
}
