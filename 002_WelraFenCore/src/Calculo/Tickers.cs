using System.Text.RegularExpressions;
using WelraFen.Core.Dominio;
using static WelraFen.Core.Dominio.TipoAtivo;
using static WelraFen.Core.Dominio.TipoOpcao;

namespace WelraFen.Core.Calculo;

public static partial class Tickers
{
    // A..L para calls do 1º ao 12º mês e M..X para puts do 1º ao 12º mês.
    private static readonly Regex RxFracionarioCache = new(@"^[A-Z0-9]{4}\d{1,2}F$");
    private static Regex RxFracionario() => RxFracionarioCache;
    /// <summary>
    /// Groups: 1 is a four-character root, 2 is the series letter, 3 is two to four strike digits,
    /// 4 is an optional E, and 5 is an optional weekly W1 to W5.
    /// </summary>
    private static readonly Regex RxOpcaoCache = new(@"^([A-Z0-9]{4})([A-X])(\d{2,4})(E)?(W[1-5])?$");
    private static Regex RxOpcao() => RxOpcaoCache;
    private static readonly Regex RxAcaoCache = new(@"^[A-Z0-9]{4}(\d{1,2})$");
    private static Regex RxAcao() => RxAcaoCache;

    /// <summary>
    /// PETR4F (lote fracionário) vira PETR4, para que o mercado fracionário e o de lote
    /// formem uma só posição.
    /// </summary>
    public static string Normalizar(string ticker)
    {
        // A null input is treated as an empty string rather than throwing.
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        // Drops only the trailing F, e.g. PETR4F becomes PETR4.
        if (RxFracionario().IsMatch(t)) t = t[..^1];
        return t;
    }

    /// <summary>
    /// A code that also fits the share pattern is never treated as an option.
    /// </summary>
    public static bool EhOpcao(string ticker) => RxOpcao().IsMatch(ticker) && !RxAcao().IsMatch(ticker);

    /// <summary>
    /// Remove o sufixo E do código da opção, para que o mesmo contrato com e sem o sufixo
    /// dê um só ticker.
    /// </summary>
    public static string NormalizarOpcao(string ticker)
    {
        var m = RxOpcao().Match(ticker.Trim().ToUpperInvariant());
        // Group 4 (E) is left out on purpose. Without a match, the input is returned trimmed and
        // upper-cased.
        return m.Success ? m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + m.Groups[5].Value
                         : ticker.Trim().ToUpperInvariant();
    }

    public static TipoOpcao TipoDaOpcao(string ticker)
    {
        var m = RxOpcao().Match(ticker);
        if (!m.Success) return Nenhum;
        // Series letters A to L are calls; M to X are puts.
        return m.Groups[2].Value[0] <= 'L' ? Compra : Venda;
    }

    public static int? MesDaOpcao(string ticker)
    {
        var m = RxOpcao().Match(ticker);
        if (!m.Success) return null;
        char c = m.Groups[2].Value[0];
        // The same month comes from both halves, e.g. 'C' and 'O' both give 3.
        return c <= 'L' ? c - 'A' + 1 : c - 'M' + 1;
    }

    /// <summary>Semana do vencimento de uma série Weekly, W1 a W5. Nulo para as opções mensais.</summary>
    public static int? SemanaDaOpcao(string ticker)
    {
        var m = RxOpcao().Match(ticker);
        // Converts the digit after W to a number, e.g. "W3" gives 3.
        return m.Success && m.Groups[5].Success ? m.Groups[5].Value[1] - '0' : null;
    }

    /// <summary>Prefixo da opção sem a letra da série, para agrupar a mesma opção em vários vencimentos.</summary>
    public static string RaizOpcao(string ticker)
    {
        var m = RxOpcao().Match(ticker);
        // Returns null, not an empty string, when the code is not an option.
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Vencimento pelo prazo da nota (mês/ano) ou, sem ele, o primeiro vencimento do mês da série
    /// a partir do primeiro negócio.
    /// </summary>
    public static DateTime? EstimarVencimento(string ticker, DateTime primeiroNegocio, string prazoNota = null)
    {
        int? m = MesDaOpcao(ticker);
        if (!m.HasValue) return null;
        var semana = SemanaDaOpcao(ticker);
        if (!string.IsNullOrWhiteSpace(prazoNota))
        {
            // O prazo da nota traz mês e ano do vencimento.
            var p = prazoNota.Split('/');
            if (p.Length == 2 && int.TryParse(p[0], out int mn) && int.TryParse(p[1], out int yy))
            {
                // A two-digit year is read as 20xx, e.g. "03/25" becomes March 2025.
                if (yy < 100) yy += 2000;
                return Calendario.VencimentoOpcao(yy, mn, semana);
            }
        }
        // Tries the series month in the first trade's year and the next two years. It returns null
        // if none of those expiries falls on or after the first trade.
        for (int ano = primeiroNegocio.Year; ano <= primeiroNegocio.Year + 2; ano++)
        {
            var v = Calendario.VencimentoOpcao(ano, m.Value, semana);
            if (v >= primeiroNegocio.Date) return v;
        }
        return null;
    }

    /// <summary>Tipo a partir do código. Não serve para FIAGRO (termina em 11) nem ETF.</summary>
    public static WelraFen.Core.Dominio.TipoAtivo ClassificarPeloCodigo(string ticker)
    {
        var t = Normalizar(ticker);
        if (EhOpcao(t)) return Opcao;
        var m = RxAcao().Match(t);
        if (!m.Success) return Indefinido;
        // The group holds one or two digits, so int.Parse cannot fail here.
        return int.Parse(m.Groups[1].Value) switch
        {
            >= 3 and <= 8 => Acao,
            1 or 2 or 9 or 10 => Direito,
            (>= 31 and <= 35) or 39 => Bdr,
            _ => Indefinido,
        };
    }
}
