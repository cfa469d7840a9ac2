using System.Security.Cryptography;
using System.Text;
using DraraTra.Agent.Core.Agent;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace DraraTra.Agent.Tests;

public class KeyProviderTests
{
    [Fact]
    public void KeyIsKeptAcrossLoadsAndSignsAsRAndS()
    {
        var keyFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"), "agent.key");
        var (first, publicKey) = new AgentKeyProvider(keyFile).LoadOrCreateKeypair();
        var (_, again) = new AgentKeyProvider(keyFile).LoadOrCreateKeypair();
        Assert.Equal(publicKey, again);

        var data = Encoding.UTF8.GetBytes("GET\n/agent/hello\nts\nnonce\nhash");
        var signature = first.SignData(data, HashAlgorithmName.SHA256);
        Assert.Equal(64, signature.Length);

        var verifier = new ECDsaSigner();
        verifier.Init(false, (ECPublicKeyParameters)PublicKeyFactory.CreateKey(publicKey));
        var hash = SHA256.Create().ComputeHash(data);
        Assert.True(verifier.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32)));
    }
}
