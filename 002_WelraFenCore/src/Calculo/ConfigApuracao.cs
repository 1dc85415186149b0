namespace WelraFen.Core.Calculo;

/// <summary>
/// Parâmetros opcionais da apuração: feriados municipais e ações isentas de PME com a data
/// limite de venda. O padrão não informa nenhum.
/// </summary>
public sealed class ConfigApuracao
{
    /// <summary>
    /// Shared default instance; its mutable sets should not be filled in, since every caller
    /// without a config would see the change.
    /// </summary>
    public static readonly ConfigApuracao Vazia = new();

    public HashSet<DateTime> FeriadosMunicipais { get; init; } = new();

    public HashSet<string> AcoesIsentasPme { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);
    public DateTime PmeLimiteVenda { get; init; } = new(2023, 12, 31);

    /// <summary>
    /// Ticker matching ignores case, and the sale date is compared without its time part, so a sale
    /// anywhere on the limit day qualifies.
    /// </summary>
    public bool EhAcaoPmeIsenta(string ticker, DateTime venda) =>
        AcoesIsentasPme.Count > 0 && AcoesIsentasPme.Contains(ticker) && venda.Date <= PmeLimiteVenda.Date;
}
