/*
 * Looks up an X509 certificate by name in a certificate store and returns the first match, or
 * throws CoreException. The defaults are the current user's personal store and a match on issuer
 * name.
 */
using System.Security.Cryptography.X509Certificates;

namespace ZalnoRia.Core.Web;

public static class CertificateHelper
{
    public static X509Certificate2 GetClientCertificate(
        string name, X509FindType findType = X509FindType.FindByIssuerName) =>
        GetCertificate(name, findType, StoreName.My, StoreLocation.CurrentUser);

    public static X509Certificate2 GetCertificate(
        string name,
        X509FindType findType = X509FindType.FindByIssuerName,
        StoreName storeName = StoreName.My,
        StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        // Create X509Store object for the requested store and location.
        using var userCaStore = new X509Store(storeName, storeLocation);
        // Open store to read certificates.
        userCaStore.Open(OpenFlags.ReadOnly);
        // Load the certificate.
        var certificates = userCaStore.Certificates.Find(findType, name, false);
        userCaStore.Close();

        // Get the first certificate.
        if (certificates.Count > 0)
            return certificates[0];

        // This is reached when Find returns nothing. validOnly is false, so expired or untrusted
        // certificates still count as matches.
        throw new CoreException("Unable to locate the correct certificate.");
    }
}
