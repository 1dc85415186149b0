namespace WelraFen.Core.Dominio;

/// <summary>Operacao de compra/venda informada em uma nota de corretagem.</summary>
public sealed class Operacao
{
    public long Id { get; set; }
    public long? NotaId { get; set; }
    public int Sequencia { get; set; }

    public DateTime Data { get; set; }
    public Lado Lado { get; set; }
    public Mercado Mercado { get; set; } = Mercado.Vista;
    public decimal Quantidade { get; set; }
    public decimal Preco { get; set; }
    public decimal Custos { get; set; }    // Rateio dos custos da nota.

    /// <summary>Codigo (ticker B3) da opcao exercida, quando esta operacao for um exercicio de opcao.</summary>
    public string? OpcaoExercida { get; set; }

    // Como a B3 descreve o ativo na nota (referencia cruzada para mapear o ticker).
    public string? Especificacao { get; set; }

    public string? Observacao { get; set; }

    // Taxa de aluguel (BTC); entra nos custos efetivos quando DeduzirBtc.
    public decimal TaxaBtc { get; set; }
    public bool DeduzirBtc { get; set; }

    /// <summary>
    /// Rounded to cents with halves away from zero, e.g. 3 × 10.125 = 30.375 becomes 30.38.
    /// </summary>
    public decimal Valor => Math.Round(Quantidade * Preco, 2, MidpointRounding.AwayFromZero);

    /// <summary>Custos reais desta operacao (rateio), somando a taxa de aluguel quando deduzida.</summary>
    public decimal CustosEfetivos => Custos + (DeduzirBtc ? TaxaBtc : 0m);

    /// <summary>Ticker real do ativo (ticker B3); vazio antes da resolucao pela Referencia B3.</summary>
    public string Ticker { get; set; } = "";

    public string Corretora { get; set; } = "";

    /// <summary>Operacao de exercicio de opcao (de compra ou de venda).</summary>
    public bool EhExercicio => Mercado is Mercado.ExercicioOpcaoCompra or Mercado.ExercicioOpcaoVenda;

    /// <summary>
    /// Lado is cast to char, so the side prints as a single character.
    /// </summary>
    public override string ToString() => $"{Data:dd/MM/yyyy} {(char)Lado} {Quantidade} {Ticker} @ {Preco}";
}
