namespace WelraFen.Core.Dominio;

/// <summary>Saldos de prejuizo compensavel e imposto acumulado &lt; R$10 na data-base informada.</summary>
public sealed class SaldoInicial
{
    public DateTime Data { get; set; }
    public decimal PrejuizoComum { get; set; }
    public decimal PrejuizoDayTrade { get; set; }
    public decimal PrejuizoFii { get; set; }
    /// <summary>
    /// Tax below R$10 that is carried forward rather than paid.
    /// </summary>
    public decimal ImpostoAcumuladoMenor10 { get; set; }
}
