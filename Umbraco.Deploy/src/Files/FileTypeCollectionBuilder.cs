using Umbraco.Core;
using Umbraco.Core.Composing;

namespace Umbraco.Deploy.Files
{
    /// <summary>
    /// Builds the collection of file types and also exposes it under the core file type collection
    /// interface.
    /// </summary>
    internal class FileTypeCollectionBuilder : LazyCollectionBuilderBase<FileTypeCollectionBuilder, FileTypeCollection, Umbraco.Core.Deploy.IFileType>
    {
        protected override FileTypeCollectionBuilder This => this;

        public override void RegisterWith(IRegister register)
        {
            // The base registration must run first so the concrete collection exists before the
            // core interface is mapped onto that same instance with the same lifetime.
            base.RegisterWith(register);

            // register the core collection
            register.Register<Umbraco.Core.Deploy.IFileTypeCollection>(factory => factory.GetInstance<FileTypeCollection>(), CollectionLifetime);
        }
    }
}
