using WelraFen.Core.Dominio;

namespace WelraFen.Core.Calculo;

/// <summary>
/// Uma alienação realizada (Data, Ticker, Corretora, Tipo, Modalidade, Quantidade, ValorAlienacao,
/// CustoAquisicao, Origem). <see cref="ValorLiquidoVenda"/> = Valor − Custos da operação
/// (rateados), usado para o IRRF 0,005%; Origem identifica a origem do resultado.
/// </summary>
public sealed record Realizacao
{
    public DateTime Data { get; init; }
    public string Ticker { get; init; } = "";
    public string Corretora { get; init; } = "";
    public TipoAtivo Tipo { get; init; }
    public Modalidade Modalidade { get; init; }
    public OrigemResultado Origem { get; init; }
    public decimal Quantidade { get; init; }
    public decimal ValorAlienacao { get; init; }   // Valor bruto da venda (Q×P)
    /// <summary>
    /// This value is expected to be net of the apportioned note costs, so it depends on
    /// RateioCustos having already run for the note.
    /// </summary>
    public decimal ValorLiquidoVenda { get; init; } // = Valor − Custos (para o IRRF)
    public decimal CustoAquisicao { get; init; }
    /// <summary>Ganho líquido = valor líquido da venda − custo de aquisição.</summary>
    public decimal Ganho => ValorLiquidoVenda - CustoAquisicao;
    public bool VendaPorExercicio { get; init; }

    /// <summary>Pregão à vista por padrão.</summary>
    public Mercado Mercado { get; init; } = Mercado.Vista;

    /// <summary>Realização isenta de IR sobre ganho de capital em ações (vendas em comum
    /// ≤ R$ 20 mil no mês).</summary>
    public bool IsentaPme { get; init; }
}
