/*
 * Holds an RSA public key as an RSAKeyValue XML string of modulus and exponent, the form
 * RSACryptoServiceProvider.FromXmlString reads. It has no private part, so it can check signatures
 * but not make them.
 */
namespace Sebeke
{
    internal static class LicensePublicKey
    {
        internal const string Xml=@"<RSAKeyValue><Modulus>pPQphumghL8G49QokGoLog8419OQa5u/iKo1z21bGRO+WZN9goPvVGPzRklNr6v1Q8dG+p0axl5TgbfOdLSlfq4yxBXV7hAKSlqJsmtuvH/6BAE13+iPGE0CCpTnLXZBShlamBARR3kFOB/ZtyjHHsJwG4vpDQJnFdkc9N3gMyRlvfdi5Ck8260a00/rpYbNo+nP5Sa0yT5OohUfprCmQX/5fgpJ9Baob+Ugqm1KNFSe2zuIJ0IfQRv9qdrbSixGYV6sxw7VF6ZEuwB2ac+uNq99wJJ4Y++/QrpVV/09x1xLkXZ+pEpFnP4rNFnn2Ka9LnUgwFOatFEtdQum2t0sRh3mbdkcLqYQXM89/58mcgBC5DXfin0KtHVkNrxgKxG/6mYbReCNI1esd0OgWdkBqExVtKGxaNquSECWeeY3rFG8JcATzdCNkCZpRNfXS7vwS2BBnicd3EgPLtjSCJmAPr3Nmc93eg8uFRO0nXgNkMZzV4edU/tDZSv/PCgEiODx</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
