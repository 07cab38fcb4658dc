namespace Umbraco.Deploy.Disk
{
    /// <summary>
    /// Represents a handler for a file system event on a path.
    /// </summary>
    public delegate void FileSystemEvent(string path);
}
