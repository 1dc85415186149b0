using WelraFen.Core.Dominio;

namespace WelraFen.Core.Calculo;

/// <summary>
/// Planejador de venda (ETAPA 12): simula, por PM, o impacto fiscal de vender uma quantidade a um
/// preço, com prejuízo a compensar. Puro e sem estado: recebe a posição
/// atual e o realizado do mês já feito (do <see cref="ResultadoMotor"/>). Imita o cálculo do
/// ganho de capital (15% comum, IRRF 0,005%) sem gravar nada — é só estimativa de
/// planejamento, não altera base/PM.
///
/// Isenção de ações (≤ R$ 20 mil de venda em comum no mês): vendas isentas
/// NÃO compensam prejuízo nem entram em base (DARF zero). O que
/// passa dos R$ 20 mil no mês paga normal com prejuízo disponível.
/// </summary>
public static class PlanejadorVenda
{
    public const decimal AliquotaComum = 0.15m;
    public const decimal AliquotaIrrf = 0.00005m;

    /// <summary>Receita de alienação em pregão comum de ações já realizada no mês (chave (ano, mês); o
    /// mês-calendário inteiro, não cortado pelo ano).</summary>
    public static decimal VendidoNoMes(ResultadoMotor motor, int ano, int mes)
        => motor.VendasAcoesMes.GetValueOrDefault((ano, mes));

    /// <param name="pos">Posição atual do ticker/corretora (PM já reconstruído).</param>
    /// <param name="quantidade">Quantidade hipotética a vender (negativa conta como zero).</param>
    /// <param name="preco">Preço unitário de venda hipotética.</param>
    /// <param name="vendidoNoMesAcoes">Receita de alienação em comum de ações já realizada no mês.</param>
    /// <param name="prejuizoComumDisponivel">Prejuízo acumulado corrente do grupo comum, limite da
    /// compensação desta simulação (não é alterado aqui).</param>
    public static Resultado Simular(
        PosicaoFinal pos, decimal quantidade, decimal preco,
        decimal vendidoNoMesAcoes, decimal prejuizoComumDisponivel)
    {
        bool ehAcao = pos.Tipo.EhAcaoParaIsencao();

        // 1) Receita bruta e ganho pelo PM atual da posição.
        decimal qtd = Math.Max(0m, quantidade);
        decimal receita = R2(qtd * preco);
        decimal pm = pos.PrecoMedio;
        decimal ganho = R2(qtd * (preco - pm));

        // 2) Teto de isenção restante do mês (ações, comum): {vendido+receita} ≤ R$ 20 mil.
        decimal tetoRest = Math.Max(0m, 20000m - vendidoNoMesAcoes);
        // Cotas is the whole number of shares at this price that still fit under the ceiling: with
        // 12,000 already sold and price 37.50, floor(8,000 / 37.50) = 213.
        decimal cotasIsentasRest = (ehAcao && preco > 0m) ? Math.Floor(tetoRest / preco) : 0m;

        // Exemption is all-or-nothing for the simulated sale: if vendido plus receita goes over
        // 20,000 even by one cent, the whole gain is taxed, not only the excess.
        bool isento = ehAcao && (vendidoNoMesAcoes + receita) <= 20000m;

        decimal prejComp, baseCalc, imp, irrf, darf;
        if (isento)
        {
            prejComp = 0m; baseCalc = 0m; imp = 0m; irrf = 0m; darf = 0m;
        }
        else
        {
            // A loss or zero gain yields no tax and consumes no carried loss, but the 0.005% IRRF
            // below is still withheld on the gross proceeds.
            if (ganho > 0m)
            {
                // Offset is capped by the gain, so base never goes negative; a negative available
                // loss is treated as zero. For example, gain 5,000 with 3,000 loss gives base
                // 2,000 and tax 300.
                prejComp = Math.Min(ganho, Math.Max(0m, prejuizoComumDisponivel));
                baseCalc = ganho - prejComp;
                imp = R2(baseCalc * AliquotaComum);
            }
            else { prejComp = 0m; baseCalc = 0m; imp = 0m; }
            irrf = R2(receita * AliquotaIrrf);
            // IRRF is a credit against the tax due; when it exceeds the tax, DARF is zero rather
            // than negative, so the surplus is not returned here.
            darf = Math.Max(0m, imp - irrf);
        }

        // Only shares that qualify for the exemption add to the monthly sales total; other types
        // leave it unchanged.
        decimal vendasMesDepois = ehAcao ? (vendidoNoMesAcoes + receita) : vendidoNoMesAcoes;
        return new Resultado(ehAcao, receita, pm, ganho, isento, vendasMesDepois,
            prejComp, baseCalc, imp, irrf, darf, tetoRest, cotasIsentasRest);
    }

    /// <summary>
    /// Half-cent values round up in magnitude (0.005 to 0.01), not to even, so the figures differ
    /// from the default banker's rounding.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Resultado funcional do planejador (puro; a VM formata). VendasMesDepois só soma a
    /// receita se EhAcaoParaIsencao.</summary>
    public sealed record Resultado(
        bool EhAcaoParaIsencao, decimal Receita, decimal CustoMedio, decimal Ganho, bool Isento,
        decimal VendasMesDepois, decimal PrejuizoCompensado, decimal BaseCalculo,
        decimal ImpostoDevido, decimal Irrf, decimal DarfEstimado,
        decimal TetoIsencaoRestante, decimal CotasIsentasRestantes);
}
