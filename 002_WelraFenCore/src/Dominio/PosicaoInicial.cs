namespace WelraFen.Core.Dominio;

/// <summary>Posicao inicial (quantidade e custo total na data-base), de onde a apuracao parte.</summary>
public sealed class PosicaoInicial
{
    public long Id { get; set; }
    public string Ticker { get; set; } = "";
    public DateTime Data { get; set; }
    public decimal Quantidade { get; set; }
    /// <summary>
    /// This is the total cost, not the unit cost. The average cost is CustoTotal / Quantidade.
    /// </summary>
    public decimal CustoTotal { get; set; }
}
