using System.Security.Cryptography.X509Certificates;

namespace OpsAddinHost;

/// Chargement par les constructeurs de X509Certificate2 : celui de
/// Microsoft.Bcl.Cryptography appelle crypt32.dll, absent sous Mono.
internal static class X509CertificateLoader
{
    public static X509Certificate2 LoadPkcs12(byte[] data, string? password, X509KeyStorageFlags keyStorageFlags) =>
        new(data, password, keyStorageFlags);

    public static X509Certificate2 LoadCertificate(byte[] data) => new(data);
}
