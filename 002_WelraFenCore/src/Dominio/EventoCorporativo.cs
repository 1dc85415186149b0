namespace WelraFen.Core.Dominio;

/// <summary>Evento corporativo que altera quantidade e custo medio sem nota de corretagem.</summary>
public sealed class EventoCorporativo
{
    public long Id { get; set; }
    public string Ticker { get; set; } = "";
    public TipoEvento Tipo { get; set; }
    public DateTime Data { get; set; }
    /// <summary>
    /// Multiplies the quantity. It defaults to 1, so an event with no factor set leaves the
    /// quantity unchanged.
    /// </summary>
    public decimal Fator { get; set; } = 1m;        // Bonificacao/grupamento/desdobramento.
    public string? TickerDestino { get; set; }      // Cisao.
    public decimal ValorUnitario { get; set; }      // Restituicao de capital (reduz custo).
    /// <summary>
    /// Null when the event has no quantity adjustment.
    /// </summary>
    public decimal? QuantidadeAjuste { get; set; }  // Subscricao: qtd de direitos que viram acoes, ou qtd direta na subscricao.
    public string? Descricao { get; set; }
}
