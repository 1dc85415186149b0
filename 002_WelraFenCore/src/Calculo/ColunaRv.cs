namespace WelraFen.Core.Calculo;

/// <summary>
/// Colunas da ficha "Renda Variavel - Operacoes Comuns/Day Trade".
/// </summary>
public sealed class ColunaRv
{
    // Resultado liquido por tipo de operacao
    public decimal VistaAcoes { get; set; }
    public decimal VistaOuro { get; set; }
    public decimal Opcoes { get; set; }
    public decimal Termo { get; set; }
    public decimal Futuros { get; set; }
    /// <summary>
    /// Sum of the net results by operation type, before any loss offset from earlier periods.
    /// </summary>
    public decimal ResultadoLiquido => VistaAcoes + VistaOuro + Opcoes + Termo + Futuros;

    // Compensacao de prejuizos e apuracao do imposto
    public decimal PrejuizoAnterior { get; set; }
    public decimal BaseCalculo { get; set; }
    public decimal PrejuizoACompensar { get; set; }
    public decimal Aliquota { get; set; }
    public decimal ImpostoDevido { get; set; }
}
