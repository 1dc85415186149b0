namespace WelraFen.Core.Calculo;

/// <summary>
/// Overlay de rendimento.
/// Representa uma linha de rendimento com ficha, código, descrição,
/// valor e detalhe opcional.
/// </summary>
public sealed record LinhaRendimento(
    string Ficha,
    string Codigo,
    string Descricao,
    decimal Valor,
    string? Detalhe = null);
