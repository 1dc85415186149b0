using System.Security.Cryptography;
using System.Text;

namespace WelraFen.App.Licenca;

/// <summary>
/// Verificação "sem segredo" de serial e validade: assinatura RSA/SHA-256 conferida com a chave
/// pública do emissor. Só a chave pública fica no programa.
/// </summary>
public static class LicencaCrypto
{
    /// <summary>Chave pública do emissor (XML RSAKeyValue), gravada na versão distribuída.</summary>
    private const string ChavePublica = "CHAVE_PUBLICA_PLACEHOLDER";

    /// <summary>True só se a assinatura (hex ou Base64) confere com a mensagem e a chave pública.</summary>
    public static bool Verificar(string mensagem, string? assinatura)
    {
        if (string.IsNullOrWhiteSpace(assinatura)) return false;
        try
        {
            using var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(ChavePublica);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(mensagem), CryptoConfig.MapNameToOID("SHA256"), Bytes(assinatura!));
        }
        // Chave ausente ou assinatura malformada: não verifica.
        catch (Exception ex) when (ex is CryptographicException or FormatException or System.Security.XmlSyntaxException) { return false; }
    }

    private static byte[] Bytes(string s)
    {
        var hex = s.Replace("-", "").Replace(" ", "").Trim();
        return hex.Length % 2 == 0 && hex.All(Uri.IsHexDigit) ? Convert.FromHexString(hex) : Convert.FromBase64String(s.Trim());
    }
}
