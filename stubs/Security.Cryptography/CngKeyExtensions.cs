// Stand-in for CLR Security (Security.Cryptography), which no registry serves. It holds only the
// members 017 calls, and makes a real self-signed certificate through the framework's
// CertificateRequest, signed with the given CNG RSA key.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Security.Cryptography.X509Certificates;

namespace Security.Cryptography
{
    /// <summary>CNG algorithms the framework's CngAlgorithm does not name.</summary>
    public static class CngAlgorithm2
    {
        public static CngAlgorithm Rsa { get; } = new CngAlgorithm("RSA");
    }

    public static class CngKeyExtensionMethods
    {
        /// <summary>
        /// Creates a certificate for the creation parameters' subject, signed by this key, that
        /// holds the key as its private key.
        /// </summary>
        public static X509Certificate2 CreateSelfSignedCertificate(this CngKey key, X509CertificateCreationParameters creationParameters)
        {
            var rsa = new RSACng(key);
            var request = new CertificateRequest(creationParameters.SubjectName, rsa,
                HashAlgorithm(creationParameters.SignatureAlgorithm), RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(creationParameters.StartTime, creationParameters.EndTime);
        }

        private static HashAlgorithmName HashAlgorithm(X509CertificateSignatureAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case X509CertificateSignatureAlgorithm.RsaSha512: return HashAlgorithmName.SHA512;
                default: throw new ArgumentOutOfRangeException(nameof(algorithm));
            }
        }
    }
}

namespace Security.Cryptography.X509Certificates
{
    public enum X509CertificateSignatureAlgorithm
    {
        RsaSha512
    }

    [Flags]
    public enum X509CertificateCreationOptions
    {
        None = 0
    }

    public sealed class X509CertificateCreationParameters
    {
        public X509CertificateCreationParameters(X500DistinguishedName subjectName)
        {
            SubjectName = subjectName ?? throw new ArgumentNullException(nameof(subjectName));
        }

        public X500DistinguishedName SubjectName { get; }
        public X509CertificateSignatureAlgorithm SignatureAlgorithm { get; set; } = X509CertificateSignatureAlgorithm.RsaSha512;
        /// <summary>Kept as given: the certificate made here always holds its own handle to the key.</summary>
        public bool TakeOwnershipOfKey { get; set; }
        public X509CertificateCreationOptions CertificateCreationOptions { get; set; }
        public DateTime StartTime { get; set; } = DateTime.UtcNow;
        public DateTime EndTime { get; set; } = DateTime.UtcNow.AddYears(1);
    }
}
