using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Toolbox
{
    /// <summary>
    /// Builds Teleporter's server certificate where CertificateRequest is not supported (Mono
    /// throws PlatformNotSupportedException from its constructor): the same self-signed RSA-2048
    /// certificate, CN=Toolbox Teleporter, SHA-256, with the same validity and extensions.
    /// </summary>
    internal static class TeleporterCertificateBuilder
    {
        internal static X509Certificate2 CreateSelfSigned(DateTime notBeforeUtc, DateTime notAfterUtc)
        {
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

            var name = new X509Name("CN=Toolbox Teleporter");
            var generator = new X509V3CertificateGenerator();
            // CertificateRequest.CreateSelfSigned uses an 8-byte random serial number.
            generator.SetSerialNumber(new BigInteger(1, SecureRandom.GetNextBytes(random, 8)));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(notBeforeUtc);
            generator.SetNotAfter(notAfterUtc);
            generator.SetPublicKey(keys.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, false, new BasicConstraints(false));
            generator.AddExtension(X509Extensions.KeyUsage, false, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            // Loaded like the CertificateRequest path: a PFX with the private key and an empty
            // password, so SslStream can use the key for the server handshake.
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("Toolbox Teleporter", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, new char[0], random);
                return new X509Certificate2(pfx.ToArray(), string.Empty, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
            }
        }
    }
}
