using System.Text.RegularExpressions;

namespace WelraFen.Core.Extractors;

/// <summary>
/// Padrões usados para localizar os campos da nota de corretagem no texto extraído:
/// data do pregão, número da nota, CNPJ, valor líquido (com data e C/D) e
/// base/valor do IRRF sobre operações.
/// </summary>
internal static partial class NupGenericoParser
{
    /// <summary>
    /// Up to 80 non-digit characters may sit between label and date, across line breaks.
    /// </summary>
    private static readonly Regex PaymentDateRegexCache = new(@"Data\s*preg[ãa]o[^\d]{0,80}(?<data>\d{2}/\d{2}/\d{4})", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static Regex PaymentDateRegex() => PaymentDateRegexCache;

    private static readonly Regex InvoiceNumberRegexCache = new(@"Nr\.?\s*nota[^\d]{0,60}(?<num>\d[\d\.]*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static Regex InvoiceNumberRegex() => InvoiceNumberRegexCache;

    private static readonly Regex CnpjRegexCache = new(@"\d{2}\.\d{3}\.\d{3}/\d{4}-\d{2}");
    private static Regex CnpjRegex() => CnpjRegexCache;

    /// <summary>
    /// The amount takes either dot-grouped thousands ("1.234,56") or ungrouped digits ("1234,56").
    /// The C/D mark is optional, so the group can be empty.
    /// </summary>
    private static readonly Regex LiquidoValueRegexCache = new(@"L[íi]quido\s+para\s+(?<data>\d{2}/\d{2}/\d{4})\s+(?<valor>-?\d{1,3}(?:\.\d{3})*,\d{2}|-?\d+,\d{2})\s*(?<dc>[CD])?", RegexOptions.IgnoreCase);
    private static Regex LiquidoValueRegex() => LiquidoValueRegexCache;

    /// <summary>
    /// Base and amount must share the label's line.
    /// </summary>
    private static readonly Regex IrrfBaseRegexCache = new(@"I\.?R\.?R\.?F\.?\s*s/\s*opera[çc][õo]es[^\n]*?base\s*R?\$?\s*(?<base>[\d\.]+,\d{2})\s+(?<valor>[\d\.]+,\d{2})", RegexOptions.IgnoreCase);
    private static Regex IrrfBaseRegex() => IrrfBaseRegexCache;
}
