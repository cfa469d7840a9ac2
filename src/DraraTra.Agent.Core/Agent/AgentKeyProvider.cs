using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace DraraTra.Agent.Core.Agent;

/// <summary>
/// Keeps the agent's P-256 private key as PKCS#8 DER in one file, created on first use. The key is
/// held with BouncyCastle, since not every runtime the agent runs on implements ECDsa.
/// </summary>
public sealed class AgentKeyProvider(string keyFilePath) : IAgentKeyProvider
{
    public (ECDsa Ecdsa, byte[] PublicKeySpki) LoadOrCreateKeypair()
    {
        ECPrivateKeyParameters privateKey;
        if (File.Exists(keyFilePath))
        {
            privateKey = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(File.ReadAllBytes(keyFilePath));
        }
        else
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            privateKey = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFilePath))!);
            File.WriteAllBytes(keyFilePath, PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey).GetDerEncoded());
        }

        var publicKey = new ECPublicKeyParameters(
            "EC", privateKey.Parameters.G.Multiply(privateKey.D).Normalize(), privateKey.PublicKeyParamSet);
        var spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded();
        return (new BouncyCastleECDsa(privateKey, publicKey), spki);
    }

    /// <summary>
    /// Signs and verifies with the BouncyCastle key; signatures are r||s (IEEE P1363), 32 bytes each.
    /// </summary>
    private sealed class BouncyCastleECDsa : ECDsa
    {
        private readonly ECPrivateKeyParameters _privateKey;
        private readonly ECPublicKeyParameters _publicKey;

        public BouncyCastleECDsa(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey)
        {
            _privateKey = privateKey;
            _publicKey = publicKey;
            KeySizeValue = 256;
            LegalKeySizesValue = [new KeySizes(256, 256, 0)];
        }

        public override byte[] SignHash(byte[] hash)
        {
            var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, _privateKey);
            var rs = signer.GenerateSignature(hash);
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
        }

        public override bool VerifyHash(byte[] hash, byte[] signature)
        {
            if (signature.Length != 64)
            {
                return false;
            }

            var signer = new ECDsaSigner();
            signer.Init(false, _publicKey);
            return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using var hash = IncrementalHash.CreateHash(hashAlgorithm);
            hash.AppendData(data, offset, count);
            return hash.GetHashAndReset();
        }
    }
}
