namespace WelraFen.Core.Dominio;

/// <summary>Resultado de operacoes BM&F (comum e day trade) com o IRRF correspondente.</summary>
public sealed class ResultadoBmf
{
    public long Id { get; set; }
    public DateTime Data { get; set; }
    public string? Corretora { get; set; }
    public string? NotaNumero { get; set; }
    public string? Mercadoria { get; set; }
    /// <summary>
    /// Common and day-trade results are kept apart, each with its own withheld tax.
    /// </summary>
    public decimal ResultadoComum { get; set; }
    public decimal ResultadoDayTrade { get; set; }
    public decimal IrrfComum { get; set; }
    public decimal IrrfDayTrade { get; set; }
}
