namespace WelraFen.Core.Calculo;

/// <summary>
/// Overlay de dívida/ônus.
/// Representa uma linha de dívida/ônus com código, ticker,
/// discriminação, situações anterior e atual, e quantidade.
/// </summary>
public sealed record DividaOnus(
    string Codigo,
    string Ticker,
    string Discriminacao,
    decimal SituacaoAnterior,
    decimal SituacaoAtual,
    decimal Quantidade);
