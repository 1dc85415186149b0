namespace WelraFen.Core.Dominio;

/// <summary>Cadastro do ativo (ticker B3) para classificar corretamente na hora de declarar.</summary>
public sealed class Ativo
{
    public string Ticker { get; set; } = "";
    public TipoAtivo Tipo { get; set; }
    public string? Nome { get; set; }
    public string? Cnpj { get; set; }
    /// <summary>
    /// Set by SugerirAtivo only when the type is Opcao; otherwise it keeps its default value.
    /// </summary>
    public TipoOpcao TipoOpcao { get; set; }
    public string? AtivoObjeto { get; set; }                // Ticker da acao subjacente (opcoes).
    public decimal? Strike { get; set; }                    // Preco de exercicio (opcoes).
    /// <summary>
    /// For options, SugerirAtivo estimates this from the code when the reference gives none.
    /// </summary>
    public DateTime? Vencimento { get; set; }               // Vencimento (opcoes/termo).
}
