using System;
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Notas;

/// <summary>Dados públicos de um instrumento listado na B3 (arquivo <c>InstrumentsConsolidated</c>).</summary>
public sealed record InstrumentoB3(
    string Ticker,
    string NomeResumido,
    string Especificacao,
    int CodBdi,
    int TipoMercado,
    decimal? Strike,
    DateTime? Vencimento,
    string Isin)
{
    /// <summary>
    /// Tipo de ativo estimado a partir dos dados do instrumento.
    /// </summary>
    public TipoAtivo TipoProvavel => ReferenciaB3.Classificar(this);
}
