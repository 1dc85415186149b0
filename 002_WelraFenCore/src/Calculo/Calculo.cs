/*
 * Holds the calculation results: each movement with the position and average price after it, final
 * positions, what produced a result, warnings, and per-month amounts split by common and day
 * trade, each for regular assets and FII.
 */
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Calculo;

public sealed record Movimento
{
    public DateTime Data { get; init; }
    public string Ticker { get; init; } = "";
    public string Descricao { get; init; } = "";
    /// <summary>Positiva = compra, negativa = venda.</summary>
    public decimal Quantidade { get; init; }
    public decimal Preco { get; init; }
    /// <summary>Emolumentos + corretagem + ISS.</summary>
    public decimal Custos { get; init; }
    /// <summary>Posição após o movimento.</summary>
    public decimal QtdApos { get; init; }
    /// <summary>Preço médio após o movimento. Preservado nas vendas.</summary>
    public decimal PrecoMedioApos { get; init; }
    /// <summary>Resultado do movimento. Só preenchido em vendas e vencimentos de opção.</summary>
    public decimal? Resultado { get; init; }
}

public sealed record PosicaoFinal(string Ticker, TipoAtivo Tipo, decimal Quantidade, decimal CustoTotal)
{
    /// <summary>
    /// Dividing by the absolute quantity keeps the average positive for short positions, so cost
    /// 1000 over -200 gives 5. Zero quantity returns 0.
    /// </summary>
    public decimal PrecoMedio => Quantidade == 0 ? 0 : Math.Round(CustoTotal / Math.Abs(Quantidade), 6);
}

public enum OrigemResultado
{
    /// <summary>
    /// Starting at 1 leaves the default value 0 unnamed.
    /// </summary>
    Venda = 1,
    Cobertura,
    DayTrade,
    OpcaoVencida,
}

public sealed class Aviso
{
    public DateTime? Data { get; init; }
    public string Ticker { get; init; }
    public string Mensagem { get; init; } = "";
    public bool Grave { get; init; }
    public override string ToString() => $"{Data:dd/MM/yyyy} {Ticker} {Mensagem}".Trim();
}

public sealed class IrrfMes
{
    public decimal OperacoesComum { get; set; }
    public decimal OperacoesFii { get; set; }
    public decimal DayTradeComum { get; set; }
    public decimal DayTradeFii { get; set; }
}
