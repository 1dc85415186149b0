namespace WelraFen.Core.Dominio;

/// <summary>Provento recebido (dividendos, JCP, rendimentos).</summary>
public sealed class Provento
{
    public long Id { get; set; }
    public string Ticker { get; set; } = "";
    public DateTime DataPagamento { get; set; }
    public TipoProvento Tipo { get; set; }
    public decimal ValorBruto { get; set; }
    /// <summary>
    /// Kept apart from ValorBruto, which stays gross.
    /// </summary>
    public decimal IrRetido { get; set; }                  // IR retido na fonte.
    public string? CnpjFontePagadora { get; set; }
}

/// <summary>DARF pago, para abater o imposto apurado.</summary>
public sealed class DarfPago
{
    public long Id { get; set; }
    public DateTime DataPagamento { get; set; }
    /// <summary>
    /// Kept as text, as a year-month or a bare year.
    /// </summary>
    public string Competencia { get; set; } = ""; // Ex.: "2025-06", "2025-01", "2025".
    /// <summary>
    /// Multa and Juros are stored apart from the principal.
    /// </summary>
    public decimal ValorPrincipal { get; set; }
    public decimal Multa { get; set; }
    public decimal Juros { get; set; }
}
