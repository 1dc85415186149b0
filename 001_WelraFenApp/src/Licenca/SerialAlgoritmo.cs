using System.Security.Cryptography;
using System.Text;

namespace WelraFen.App.Licenca;

/// <summary>
/// Algoritmo do código/serial.<br/>
/// <b>Código de instalação:</b> derivado do Id da máquina (SHA-256), alfabeto Base32 sem caracteres confusos — mesma máquina sempre mostra o mesmo código.<br/>
/// <b>Serial:</b> verificado com <c>LicencaCrypto</c> contra o código de instalação.
/// </summary>
public static class SerialAlgoritmo
{
    /// <summary>
    /// The alphabet must keep exactly 32 symbols, because each output character is picked with a
    /// 5-bit index (0 to 31).
    /// </summary>
    private const string Base32Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // 32 caracteres não ambíguos

    /// <summary>Deixa só letras/dígitos, em maiúsculas (aceita serial digitado com qualquer separador).</summary>
    public static string NormalizarCodigo(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        var sb = new StringBuilder();
        var big = s.ToUpperInvariant();
        foreach (var c in big)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads the bytes as one bit stream, most significant bit first, and emits one character per 5
    /// bits. It stops once qtdChars characters are written. If the data runs out first, the rest is
    /// padded with 'A'.
    /// </summary>
    private static string Base32(byte[] data, int qtdChars)
    {
        var sb = new StringBuilder();
        var buffer = 0;
        var bits = 0;
        foreach (var b in data)
        {
            // Bits that overflow the top of the int are never read. Only the next 5 bits below the
            // bits still pending are used, and fewer than 13 are ever pending.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Base32Chars[(buffer >> bits) & 31]);
                if (sb.Length >= qtdChars)
                {
                    return sb.ToString();
                }
            }
        }
        // A 32-byte SHA-256 digest gives 51 characters, so a 12-character request never reaches
        // this padding.
        while (sb.Length < qtdChars)
        {
            sb.Append(Base32Chars[0]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Inserts '-' before every tam-th character. For example, "ABCDEFGHJKLM" with tam 4 gives
    /// "ABCD-EFGH-JKLM".
    /// </summary>
    private static string Agrupar(string s, int tam)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            if (i > 0 && i % tam == 0)
            {
                sb.Append('-');
            }
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    /// <summary>Código de instalação (12 caracteres agrupados de 4) derivado do Id da máquina.</summary>
    public static string GerarCodigoInstalacao(string idMaquina)
    {
        using var sha = SHA256.Create();
        // The "INST|" prefix keeps this hash apart from the "SERIAL|" message signed for the
        // serial.
        var bytes = Encoding.UTF8.GetBytes("INST|" + idMaquina);
        return Agrupar(Base32(sha.ComputeHash(bytes), 12), 4);
    }

    /// <summary>Verifica (sem segredo) se o serial foi gerado para este código de instalação.</summary>
    public static bool ValidarSerial(string codigoInstalacao, string serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return false;
        }
        // The installation code is normalized first, so a code typed with or without dashes, or in
        // lower case, checks the same.
        return LicencaCrypto.Verificar("SERIAL|" + NormalizarCodigo(codigoInstalacao), serial);
    }
}
