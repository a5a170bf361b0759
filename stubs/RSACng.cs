/*
 * Stand-in for Windows CNG's RSACng, which throws PlatformNotSupportedException elsewhere. Built
 * only off Windows; it hands every call that the certificate request, the self-signed certificate
 * and its PFX export make on to the platform's RSA.
 */
using System.Security.Cryptography;

internal sealed class RSACng : RSA
{
readonly RSA platform;

public RSACng(int keySize)
{
    platform = RSA.Create(keySize);
}

public override RSAParameters ExportParameters(bool includePrivateParameters)
{
    return platform.ExportParameters(includePrivateParameters);
}

public override void ImportParameters(RSAParameters parameters)
{
    platform.ImportParameters(parameters);
}

public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
{
    return platform.SignHash(hash, hashAlgorithm, padding);
}
}
