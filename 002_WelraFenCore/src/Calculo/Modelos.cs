/*
 * Types that hold calculation results. BemDireito is one asset-and-rights item, and ApuracaoMes is
 * one month that ApuracaoMensal.Calcular fills step by step, reading its derived properties as it
 * goes.
 */
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Calculo;

/// <summary>Item de Bens e Direitos.</summary>
public sealed record BemDireito(
    string Grupo, string Codigo, string Ticker, TipoAtivo Tipo, string Discriminacao,
    decimal SituacaoAnterior, decimal SituacaoAtual, decimal Quantidade,
    string Cnpj, bool CodigoConferir);

/// <summary>
/// Um mês da apuração de renda variável.
/// </summary>
public sealed class ApuracaoMes
{
    public int Ano { get; init; }
    public int Mes { get; init; }
    /// <summary>
    /// Zero-padded year and month, e.g. year 2024 and month 3 give "2024-03".
    /// </summary>
    public string Competencia => $"{Ano:0000}-{Mes:00}";

    public decimal VendasAcoes { get; set; }
    /// <summary>
    /// The limit is inclusive, so sales of exactly 20,000 and a month with no stock sales (0) both
    /// count as exempt. Calcular reads this only after setting VendasAcoes, and exempts gains only
    /// when spot-share gain is above zero.
    /// </summary>
    public bool Isento => VendasAcoes <= ApuracaoMensal.LimiteIsencao;
    public decimal GanhoIsentoAcoes { get; set; }
    public decimal GanhoIsentoPme { get; set; }

    public decimal TotalImpostoDevido { get; set; }
    public decimal IrrfDtMes { get; set; }
    public decimal IrrfDtMesesAnteriores { get; set; }
    public decimal IrrfDtACompensar { get; set; }
    public decimal Irrf11033Mes { get; set; }
    public decimal Irrf11033MesesAnteriores { get; set; }
    public decimal Irrf11033ACompensar { get; set; }
    public decimal ImpostoAPagarRv { get; set; }

    public decimal FiiResultado { get; set; }
    public decimal FiiPrejuizoAnterior { get; set; }
    public decimal FiiBaseCalculo { get; set; }
    public decimal FiiPrejuizoACompensar { get; set; }
    public decimal FiiImpostoDevido { get; set; }
    public decimal FiiIrrfMes { get; set; }
    public decimal FiiIrrfMesesAnteriores { get; set; }
    public decimal FiiIrrfACompensar { get; set; }
    public decimal FiiImpostoAPagar { get; set; }

    /// <summary>
    /// Calcular adds the carried amount to this total and issues a DARF only when the sum reaches
    /// 10. For example, 6 + 5 = 11 is paid, while 6 + 3 = 9 carries over.
    /// </summary>
    public decimal ImpostoDoMes => ImpostoAPagarRv + FiiImpostoAPagar;
    public decimal AcumuladoMesesAnteriores { get; set; }
    public decimal ValorDarf { get; set; }
    public decimal AcumuladoParaProximoMes { get; set; }
    public DateTime VencimentoDarf { get; set; }
    public bool TemMovimento { get; set; }

    /// <summary>
    /// Compensar multiplies BaseCalculo by these rates. A base of 1,000 yields 150 for common
    /// operations and 200 for day trade.
    /// </summary>
    public ColunaRv Comum { get; } = new() { Aliquota = 0.15m };
    public ColunaRv DayTrade { get; } = new() { Aliquota = 0.20m };
}
