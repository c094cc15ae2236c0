using Org.BouncyCastle.Math.EC.Rfc7748;

namespace LorvoVio.Core.Crypto;

/// <summary>
/// X25519 key agreement (RFC 7748) over BouncyCastle. Keys and results are 32 bytes.
/// </summary>
public static class Curve25519
{
    public const int KeySize = X25519.PointSize;

    /// <summary>Clamps a 32-byte private key in place, as RFC 7748 decodes a scalar.</summary>
    public static void Clamp(byte[] privateKey)
    {
        CheckKey(privateKey, nameof(privateKey));
        privateKey[0] &= 248;
        privateKey[31] &= 127;
        privateKey[31] |= 64;
    }

    /// <summary>Returns the public key of a private key: the scalar times the base point.</summary>
    public static byte[] ScalarMultiplicationBase(byte[] privateKey)
    {
        CheckKey(privateKey, nameof(privateKey));
        var result = new byte[KeySize];
        X25519.ScalarMultBase(privateKey, 0, result, 0);
        return result;
    }

    /// <summary>
    /// Returns the shared secret of a private and a peer's public key. A peer key of small order
    /// gives an all-zero secret, which is refused.
    /// </summary>
    public static byte[] ScalarMultiplication(byte[] privateKey, byte[] publicKey)
    {
        CheckKey(privateKey, nameof(privateKey));
        CheckKey(publicKey, nameof(publicKey));
        var result = new byte[KeySize];
        if (!X25519.CalculateAgreement(privateKey, 0, publicKey, 0, result, 0))
            throw new ArgumentException("The public key gives an all-zero shared secret.", nameof(publicKey));
        return result;
    }

    private static void CheckKey(byte[] key, string name)
    {
        ArgumentNullException.ThrowIfNull(key, name);
        if (key.Length != KeySize)
            throw new ArgumentException($"A Curve25519 key has {KeySize} bytes.", name);
    }
}
