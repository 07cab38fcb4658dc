/*
 * Provides the Deploy license check. A Validator built from the product name and the license
 * parameters decides validity and exposes its state as Status. An extension method turns a failed
 * check into an exception that carries that status.
 */
using System;
using Umbraco.Licensing;

namespace Umbraco.Deploy
{
    /// <summary>
    /// Implements ILicensing for Umbraco Deploy.
    /// </summary>
    internal class Licensing : ILicensing
    {
        #region Setup

        /// <summary>
        /// Passed to the Validator together with LicenseParams, and equal to the ProductName
        /// element inside them.
        /// </summary>
        public const string ProductName = "UmbracoDeploy";

        public const string LicenseParams = @"<EncryptedLicenseParameters>
  <ProductName>UmbracoDeploy</ProductName>
  <RSAKeyValue>
    <Modulus>53fYUGbXiPDuTErN4hjr1SW6uAvENaZZy+8yUfZx9vDEJ6KD1Li5zw6Mkx7K6uzl0SBKMePJDMu4KTOOPrIAARp4sW/NFghJPSVQWxKq1FN/4E+YJokhx5rBK7PVpYDV3rOFrJMvStR0TSHloo2Tnn2fg908Qki3vOVZ5nej5Nk=</Modulus>
    <Exponent>AQAB</Exponent>
  </RSAKeyValue>
  <DesignSignature>wnJqF8mezigSjH/jUEZwAH6ZnSKGlluB4fGKjn7oum5aNcNbsGCk4THV5q0LMjGwS6IQ7GmXSWK/3De/NSaBzon/PyHQpz+jqd+w7G+4Ag8uJRK+OF0T1GCJ/+4u/QAomKrRQa6oJW/qDHWerwWOU1u/IpzEaYMptdWiJO/qR7s=</DesignSignature>
  <RuntimeSignature>c/s+P2+nYYhavVUt5KAPDeqceim5+kvAMOcVhVfLKUMF0HbvUa4GExdK+LKqGGz8W6fgA8m0nOdsbapCQ3xqA7qTkHFzuvKWxP3RWr0Ch1IAnRKUe2OVmdLXcCLcwFeCyX0bQxEgfNeJqT1plJJqkJyIoJHx5J/Eomnk32crbAw=</RuntimeSignature>
  <KeyStrength>7</KeyStrength>
</EncryptedLicenseParameters>";

        #endregion

        /// <inheritdoc />
        public string Status => Validator.ValidationState.ToString();

        /// <inheritdoc />
        public Validator Validator { get; } = new Validator(ProductName, LicenseParams);

        /// <summary>
        /// Each Licensing instance creates its Validator once, so IsValid and Status always consult
        /// the same validator.
        /// </summary>
        public bool IsValid()
        {
            return Validator.IsValid();
        }
    }

    /// <summary>
    /// Works against any ILicensing, not only the Licensing class above.
    /// </summary>
    internal static class LicensingExtensions
    {
        /// <summary>
        /// Checks the license and throws an InvalidOperationException if the license is not valid,
        /// with a message that includes the current license check status.
        /// </summary>
        public static void ValidateWithStatus(this ILicensing licensing)
        {
            // Status is read only after the check fails, so the exception message reports the
            // validation state that caused the failure.
            if (!licensing.IsValid())
                throw new InvalidOperationException("Umbraco Deploy license check failed with status: " + licensing.Status + ", please contact your administator");
        }
    }
}
