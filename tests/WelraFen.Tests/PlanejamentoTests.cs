/*
 * Tests the sale planner and the DARF agenda. The planner test builds a real position through
 * CarteiraTemp and Apurar, then simulates sales against what was already sold that month. The
 * agenda test feeds hand-built monthly results and payments, plus a fixed "today", to both agenda
 * queries.
 */
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;

namespace WelraFen.Tests;

public class PlanejamentoTests
{
    [Fact]
    public void SimulaVendaDentroEForaDaIsencao()
    {
        using var t = new CarteiraTemp();
        t.Op("2024-01-10", 'C', "PETR4", 1000, 20m);
        t.Op("2024-06-03", 'V', "PETR4", 500, 25m);      // 12.500 já vendidos em junho
        var (motor, _) = t.C.Apurar(new DateTime(2024, 6, 30));
        var pos = Assert.Single(motor.PosicaoAtual);
        decimal vendido = PlanejadorVenda.VendidoNoMes(motor, 2024, 6);

        // 20.000 − 12.500 = 7.500 of room left, and at 25,00 that is 300 shares, so selling
        // exactly 300 stays exempt.
        var dentro = PlanejadorVenda.Simular(pos, 300, 25m, vendido, 0m);
        // 500 × 25 = 12.500 on top of the 12.500 already sold makes 25.000, which is over the
        // limit. The gain is (25 − 20) × 500 = 2.500, minus 400 of loss gives 2.100, and 315 is
        // 15% of that.
        var fora = PlanejadorVenda.Simular(pos, 500, 25m, vendido, 400m);

        Assert.Equal(12500m, vendido);
        Assert.Equal(300m, dentro.CotasIsentasRestantes);       // (20.000 − 12.500) / 25
        Assert.True(dentro.Isento);
        Assert.Equal(0m, dentro.DarfEstimado);
        Assert.False(fora.Isento);
        Assert.Equal(2500m, fora.Ganho);
        Assert.Equal(2100m, fora.BaseCalculo);                  // compensa 400 de prejuízo
        Assert.Equal(315m, fora.ImpostoDevido);
        Assert.Equal(314.37m, fora.DarfEstimado);               // − 0,63 de IRRF (0,005% dos 12.500 desta venda)
    }

    [Fact]
    public void AgendaMostraDarfsEmAbertoVencidosEPagos()
    {
        var meses = new List<ApuracaoMes>
        {
            new() { Ano = 2024, Mes = 1, ValorDarf = 50m, VencimentoDarf = new DateTime(2024, 2, 29) },
            new() { Ano = 2024, Mes = 2, ValorDarf = 0m, VencimentoDarf = new DateTime(2024, 3, 28) },
            new() { Ano = 2024, Mes = 3, ValorDarf = 30m, VencimentoDarf = new DateTime(2024, 4, 30) },
            new() { Ano = 2024, Mes = 4, ValorDarf = 20m, VencimentoDarf = new DateTime(2024, 5, 31) },
            new() { Ano = 2024, Mes = 5, ValorDarf = 40m, VencimentoDarf = new DateTime(2024, 6, 28) },
        };
        var pagos = new List<DarfPago> { new() { Competencia = "2024-03", ValorPrincipal = 30m } };
        var hoje = new DateTime(2024, 5, 27);

        // The zero-value month is left out. Relative to hoje, January is overdue, March is paid,
        // April falls due in 4 days and counts as urgent, and May does not.
        var lista = AgendaDarf.Pendencias(meses, pagos, hoje);
        // Only overdue and urgent items are flagged; paid and non-urgent ones are dropped.
        var avisar = AgendaDarf.ParaAvisar(meses, pagos, hoje);

        Assert.Equal(["2024-01", "2024-03", "2024-04", "2024-05"], lista.Select(p => p.Competencia));
        Assert.Equal(AgendaDarf.SituacaoDarf.Vencido, lista[0].Situacao);
        Assert.Equal(AgendaDarf.SituacaoDarf.Pago, lista[1].Situacao);
        Assert.Equal((AgendaDarf.SituacaoDarf.EmAberto, 4, true), (lista[2].Situacao, lista[2].DiasParaVencer, lista[2].Urgente));
        Assert.False(lista[3].Urgente);
        Assert.Equal(["2024-01", "2024-04"], avisar.Select(p => p.Competencia));
    }
}
