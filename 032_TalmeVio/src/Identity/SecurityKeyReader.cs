using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Microsoft.IdentityModel.Tokens;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

// https://github.com/AzureAD/azure-activedirectory-identitymodel-extensions-for-dotnet/issues/1522

namespace TalmeVio.Identity
{
    public class SecurityKeyReader : ISecurityKeyReader
    {

        // Private keys cannot be marshalled across process boundaries, so we need to share
        // them between the host proc and the web app.
        static ConcurrentDictionary<string, SecurityKey> _securityKeys =
            new ConcurrentDictionary<string, SecurityKey>();

        public SecurityKey GetKey(string keyFile)
        {
            string keyType = GetPemType(keyFile);
            SecurityKey key = GetKey(keyFile, keyType);
            ValidateKey(key);
            return key;
        }

        private string GetPemType(string keyFile)
        {
            string pemStart = File.ReadLines(keyFile).FirstOrDefault(l => l.Contains("----") && l.Contains("BEGIN "));
            if (pemStart == null)
                throw new ArgumentException("Could not find start of Pem in " + keyFile);
            return pemStart.Trim('-', ' ').Replace("BEGIN ", "");
        }

        private byte[] ReadPemContent(string filePath, string pemType)
        {
            var lines = File.ReadLines(filePath);
            StringBuilder content = new StringBuilder();
            bool started = false;

            foreach (string l in lines)
            {
                if (l.Contains("----") && l.Contains("BEGIN " + pemType))
                {
                    started = true;
                }
                else if (l.Contains("----") && l.Contains("END " + pemType))
                    break;
                else if (started)
                {
                    content.AppendLine(l);
                }
            }

            return Convert.FromBase64String(content.ToString());
        }

        private SecurityKey GetKey(string keyFile, string pemType)
        {
            return _securityKeys.GetOrAdd(
                keyFile,
                fp => {
                    RSA rsa;
                    bool keyIsRsaPrivateKey;
                    switch (pemType) {
                        case "PRIVATE KEY":
                            rsa = GetRSAFromPrivateKey(keyFile, pemType);
                            keyIsRsaPrivateKey = false;
                            break;

                        case "RSA PRIVATE KEY":
                            rsa = GetRSAFromRsaPrivateKey(keyFile, pemType);
                            keyIsRsaPrivateKey = true;
                            break;

                        default:
                            throw new ArgumentException($"Unknown KeyType {pemType}.");
                    }

                    if (keyIsRsaPrivateKey) {
                        return new RsaSecurityKey(rsa.ExportParameters(true));
                    }

                    return new RsaSecurityKey(rsa);
                }); // cache
        }

        private RSA GetRSAFromPrivateKey(string filePath, string pemType)
        {
            return new RSACng(CngKey.Import(ReadPemContent(filePath, pemType),
                CngKeyBlobFormat.Pkcs8PrivateBlob)); //rsa private key, pkcs8 format
        }

        private RSA GetRSAFromRsaPrivateKey(string keyFile, string pemType)
        {
            string keyContents = File.ReadAllText(keyFile);

            RsaPrivateCrtKeyParameters keyParameters = null;

            using(var stringReader = new StringReader(keyContents)) {
                object obj = new PemReader(stringReader).ReadObject();

                if (obj is RsaPrivateCrtKeyParameters rsaParams) {
                    keyParameters = rsaParams;
                }
                else if (obj is AsymmetricCipherKeyPair keyPair) {
                    keyParameters = keyPair.Private as RsaPrivateCrtKeyParameters;
                }

                if (keyParameters == null) {
                    throw new Exception($"No keyParameters found, obj is {obj?.GetType()?.FullName}.");
                }
            }

            RSAParameters parameters = Org.BouncyCastle.Security.DotNetUtilities.ToRSAParameters(keyParameters);
            var provider = new RSACryptoServiceProvider(); // The key provides the rest of the details.
            provider.ImportParameters(parameters);

            return provider;
        }

        private void ValidateKey(SecurityKey key)
        {

            // Lifted from SigningCredentials.cs
            int minDesiredKeySize = 128;

            if (key is RsaSecurityKey)
                minDesiredKeySize = 2048;
            else if (key is ECDsaSecurityKey)
                minDesiredKeySize = 256;

            if (key.KeySize < minDesiredKeySize)
            {
                throw new SecurityTokenException(string.Format(
                    "Invalid key size for {0}, minimum is {1}, actual is {2}.",
                    key.GetType().FullName, minDesiredKeySize, key.KeySize));
            }
        }

    }
}
