using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Grpc.Core;

namespace RenlaVio.gRPC
{
    /// <summary>
    /// TLS for the loopback links between the tray, the main window and the background service.
    /// All of them use one self-signed certificate for HostName, kept beside the port file; the
    /// first process that needs it creates it, and the others read it from there.
    /// </summary>
    public static class GrpcCredentials
    {
        /// <summary>
        /// The name the certificate is issued for; clients connect to 127.0.0.1 and override the
        /// TLS target name with it.
        /// </summary>
        public const string HostName = "client.desk.example";

        const string filename = "grpc.pem";

        static readonly object sync = new object();
        static string certificatePem;
        static string keyPem;

        public static ChannelCredentials CreateSslCredentials()
        {
            Load();
            return new SslCredentials(certificatePem);
        }

        public static ServerCredentials CreateSslServerCredentials()
        {
            Load();
            return new SslServerCredentials(new[] { new KeyCertificatePair(certificatePem, keyPem) });
        }

        static void Load()
        {
            lock (sync)
            {
                if (certificatePem != null)
                    return;

                string path = Path.Combine(GrpcUtils.PortsPath, filename);
                bool exists = File.Exists(path);

                if (!TryRead(path))
                {
                    // Written to a temporary file and moved without overwriting, so when two
                    // processes create one at the same time, both end up with the one that landed
                    // first.
                    string temp = path + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllText(temp, Create());
                    try
                    {
                        // A broken or expired file is replaced.
                        if (exists)
                            File.Delete(path);
                        File.Move(temp, path, false);
                    }
                    catch (IOException)
                    {
                    }
                    finally
                    {
                        File.Delete(temp);
                    }

                    if (!TryRead(path))
                        throw new InvalidOperationException("The gRPC certificate could not be read from " + path);
                }
            }
        }

        /// <summary>
        /// Reads the certificate and key from the file; false when it is missing, broken or the
        /// certificate has expired.
        /// </summary>
        static bool TryRead(string path)
        {
            if (!File.Exists(path))
                return false;

            try
            {
                string pem = File.ReadAllText(path);
                using (var certificate = X509Certificate2.CreateFromPem(pem, pem))
                {
                    if (certificate.NotAfter <= DateTime.Now.AddDays(1))
                        return false;
                }

                certificatePem = Extract(pem, "CERTIFICATE");
                keyPem = Extract(pem, "PRIVATE KEY");
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        static string Extract(string pem, string label)
        {
            string begin = $"-----BEGIN {label}-----";
            string end = $"-----END {label}-----";
            int start = pem.IndexOf(begin, StringComparison.Ordinal);
            int stop = pem.IndexOf(end, start, StringComparison.Ordinal) + end.Length;
            return pem.Substring(start, stop - start) + "\n";
        }

        /// <summary>
        /// A new self-signed certificate for HostName with its private key, both in PEM.
        /// </summary>
        static string Create()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest($"CN={HostName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(HostName);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));

                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                {
                    return certificate.ExportCertificatePem() + "\n" + rsa.ExportPkcs8PrivateKeyPem() + "\n";
                }
            }
        }
    }
}
