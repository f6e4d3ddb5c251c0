// Stand-in, compile seulement hors Windows (voir OpsAddinHost.csproj) : Mono 6.8 n'a
// pas de CertificateRequest ni de SubjectAlternativeNameBuilder utilisables, refuse
// X509Certificate2.PrivateKey et ne relit pas son propre Export(Pfx) sans mot de
// passe. Seuls les membres appeles par Program.CreateSelfSigned sont la ; le travail
// est fait par Mono.Security.
using System.Collections.ObjectModel;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mono.Security;
using MonoX509 = Mono.Security.X509;

namespace OpsAddinHost;

internal sealed class CertificateRequest
{
    private readonly string _subjectName;
    private readonly RSA _key;
    private readonly HashAlgorithmName _hashAlgorithm;

    // Mono.Security signe toujours en PKCS#1 v1.5 : le padding n'a pas d'autre valeur ici.
    public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        _subjectName = subjectName;
        _key = key;
        _hashAlgorithm = hashAlgorithm;
    }

    public Collection<X509Extension> CertificateExtensions { get; } = new();

    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        var builder = new MonoX509.X509CertificateBuilder(3)
        {
            SerialNumber = Guid.NewGuid().ToByteArray(),
            IssuerName = _subjectName,
            SubjectName = _subjectName,
            NotBefore = notBefore.UtcDateTime,
            NotAfter = notAfter.UtcDateTime,
            SubjectPublicKey = _key,
            Hash = _hashAlgorithm.Name,
        };
        foreach (var extension in CertificateExtensions)
        {
            // Extension ::= SEQUENCE { extnID, critical BOOLEAN DEFAULT FALSE, extnValue OCTET STRING }
            var asn1 = new ASN1(0x30);
            asn1.Add(ASN1Convert.FromOid(extension.Oid.Value));
            if (extension.Critical) asn1.Add(new ASN1(0x01, [0xFF]));
            asn1.Add(new ASN1(0x04, extension.RawData));
            builder.Extensions.Add(new MonoX509.X509Extension(asn1));
        }

        var pkcs12 = new MonoX509.PKCS12 { Password = "" };
        pkcs12.AddCertificate(new MonoX509.X509Certificate(builder.Sign(_key)));
        pkcs12.AddPkcs8ShroudedKeyBag(_key);
        return new SelfSignedCertificate(pkcs12.GetBytes());
    }

    /// Export(Pfx) rend le PKCS12 ci-dessus, que Mono relit avec un mot de passe null.
    private sealed class SelfSignedCertificate : X509Certificate2
    {
        private readonly byte[] _pfx;

        public SelfSignedCertificate(byte[] pfx) : base(pfx, (string?)null, X509KeyStorageFlags.Exportable) =>
            _pfx = pfx;

        public override byte[] Export(X509ContentType contentType) =>
            contentType == X509ContentType.Pfx ? (byte[])_pfx.Clone() : base.Export(contentType);
    }
}

internal sealed class SubjectAlternativeNameBuilder
{
    // GeneralNames ::= SEQUENCE OF GeneralName ; dNSName [2] IA5String, iPAddress [7] OCTET STRING
    private readonly ASN1 _names = new(0x30);

    public void AddDnsName(string dnsName) => _names.Add(new ASN1(0x82, Encoding.ASCII.GetBytes(dnsName)));

    public void AddIpAddress(IPAddress ipAddress) => _names.Add(new ASN1(0x87, ipAddress.GetAddressBytes()));

    public X509Extension Build() => new(new Oid("2.5.29.17"), _names.GetBytes(), false);
}
