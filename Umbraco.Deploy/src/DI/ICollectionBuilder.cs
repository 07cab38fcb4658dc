/*
 * Declares a builder whose CreateCollection method returns an IBuilderCollection of TItem.
 */
namespace Umbraco.Deploy.DI
{
    internal interface ICollectionBuilder<out TCollection, TItem>
        where TCollection : IBuilderCollection<TItem>
    {
        TCollection CreateCollection();
    }
}
