/*
 * Reports whether the licensing check passes and exposes a status string.
 */
namespace Umbraco.Deploy
{
    internal interface ILicensing
    {
        bool IsValid();
        string Status { get; }
    }
}
