using System.Security.Cryptography;

namespace DraraTra.Agent.Core.Agent;

public interface IAgentKeyProvider
{
    /// <summary>
    /// Returns the signing key and its public key as DER SubjectPublicKeyInfo.
    /// </summary>
    (ECDsa Ecdsa, byte[] PublicKeySpki) LoadOrCreateKeypair();
}
