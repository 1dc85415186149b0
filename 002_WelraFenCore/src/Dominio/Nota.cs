/*
 * Models one brokerage note: its identifying data, the fees it lists, the IRRF and net amount as
 * reported, and the operations it contains. CustosTotais totals the listed fees.
 */
namespace WelraFen.Core.Dominio;

/// <summary>Nota de corretagem: operacoes e custos.</summary>
public sealed class Nota
{
    public long Id { get; set; }
    public string Numero { get; set; } = "";
    public DateTime DataPregao { get; set; }
    public DateTime? DataLiquidacao { get; set; }
    public string Corretora { get; set; } = "";
    public string? CnpjCorretora { get; set; }
    public string? ArquivoOrigem { get; set; }

    // Custos informados na nota.
    public decimal TaxaLiquidacao { get; set; }
    public decimal TaxaRegistro { get; set; }
    public decimal TaxaTermoOpcoes { get; set; }
    public decimal TaxaAna { get; set; }
    public decimal Emolumentos { get; set; }
    public decimal Corretagem { get; set; }
    public decimal Iss { get; set; }
    public decimal OutrosCustos { get; set; }
    public decimal TaxaCustodia { get; set; }

    // IRRF e liquido informados na nota.
    public decimal? IrrfOperacoes { get; set; }
    public decimal? IrrfDayTrade { get; set; }
    /// <summary>
    /// Null, unlike zero, leaves room for a note that does not report this value.
    /// </summary>
    public decimal? LiquidoNota { get; set; }

    /// <summary>
    /// TaxaCustodia is left out: TaxaLiquidacao 1.20, Emolumentos 0.30, Corretagem 5.00 and
    /// TaxaCustodia 10.00 give 6.50.
    /// </summary>
    public decimal CustosTotais => TaxaLiquidacao + TaxaRegistro + TaxaTermoOpcoes + TaxaAna + Emolumentos + Corretagem + Iss + OutrosCustos;

    /// <summary>
    /// Starts as an empty list, so a new note can be iterated without a null check.
    /// </summary>
    public List<Operacao> Operacoes { get; set; } = new();
}
