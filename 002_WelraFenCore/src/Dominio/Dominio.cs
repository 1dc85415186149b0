/*
 * Domain codes for markets, trade side, modality, option kind, corporate events and income types.
 */
namespace WelraFen.Core.Dominio;

public enum Mercado
{
    Vista = 1,
    Fracionario = 2,
    OpcaoCompra = 3,
    OpcaoVenda = 4,
    ExercicioOpcaoCompra = 5,
    ExercicioOpcaoVenda = 6,
    Termo = 7,
    Leilao = 8,
    FuturoBmf = 9,
}

/// <summary>
/// The values are the side letters themselves, so casting 'C' or 'V' gives the matching member.
/// </summary>
public enum Lado { Compra = 'C', Venda = 'V' }

public enum Modalidade { Comum = 1, DayTrade, Fii }

public enum TipoOpcao { Nenhum, Compra, Venda }

public enum TipoEvento
{
    Desdobramento = 1,
    Grupamento,
    Bonificacao,
    TrocaCodigo,
    Conversao,
    Amortizacao,
}

public enum TipoProvento
{
    Dividendo = 1,
    Jcp = 2,
    RendimentoFii = 3,
    AluguelAcoes = 4,
    Outro = 9,
}
