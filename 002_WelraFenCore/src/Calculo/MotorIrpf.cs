/*
 * Holds the engine's input (operations, notes, assets, events, configuration and a reference date)
 * and its output. DeclaracaoAnual.Montar reads PosicoesFimAno and PosicaoAtual as its before and
 * after positions.
 */
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Calculo;

public sealed class DadosCarteira
{
    public List<Operacao> Operacoes { get; init; } = new();
    public SaldoInicial? SaldoInicial { get; init; }
    public List<Nota> Notas { get; init; } = new();
    /// <summary>
    /// Asset lookup ignores ticker case, so keys that differ only in case collide.
    /// </summary>
    public Dictionary<string, Ativo> Ativos { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<EventoCorporativo> Eventos { get; init; } = new();
    public List<ResultadoBmf> ResultadosBmf { get; init; } = new();
    public List<PosicaoInicial> PosicoesIniciais { get; init; } = new();
    public ConfigApuracao Config { get; init; } = ConfigApuracao.Vazia;
    public DateTime DataReferencia { get; init; } = DateTime.Today;
}

public sealed class ResultadoMotor
{
    public List<Realizacao> Realizacoes { get; } = new();
    public List<Movimento> Movimentos { get; } = new();
    public List<Aviso> Avisos { get; } = new();

    public Dictionary<(int Ano, int Mes), decimal> VendasAcoesMes { get; } = new();
    public Dictionary<(int Ano, int Mes), IrrfMes> Irrf { get; } = new();
    /// <summary>
    /// Keyed by year; Montar falls back to an empty list when a year is missing.
    /// </summary>
    public Dictionary<int, List<PosicaoFinal>> PosicoesFimAno { get; } = new();
    public List<PosicaoFinal> PosicaoAtual { get; set; } = new();
}
