/*
 * Runs Carteira.Apurar on operations recorded in a temporary portfolio and inspects the
 * ApuracaoMes of one month. The tests cover the exemption for small monthly sales, carrying a loss
 * forward, offsetting IRRF, carrying a DARF below 10, choosing the due date, the day-trade rate,
 * and splitting a sale between day trade and position.
 */
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;

namespace WelraFen.Tests;

public class ApuracaoTests
{
    /// <summary>
    /// Single makes the test fail if the month is missing or appears twice in the result.
    /// </summary>
    static ApuracaoMes Mes(List<ApuracaoMes> meses, int ano, int mes) => meses.Single(m => m.Ano == ano && m.Mes == mes);

    [Fact]
    public void VendasAte20MilNoMesSaoIsentas()
    {
        using var t = new CarteiraTemp();
        t.Op("2024-01-10", 'C', "PETR4", 1000, 10m);
        // Sales in February total 15,000, which is under the monthly limit, so the 5,000 gain is
        // exempt and no DARF is due.
        t.Op("2024-02-10", 'V', "PETR4", 1000, 15m);

        var (_, meses) = t.C.Apurar(new DateTime(2024, 12, 31));

        var fev = Mes(meses, 2024, 2);
        Assert.True(fev.Isento);
        Assert.Equal(5000m, fev.GanhoIsentoAcoes);
        Assert.Equal(0m, fev.Comum.ImpostoDevido);
        Assert.Equal(0m, fev.ValorDarf);
    }

    [Fact]
    public void PrejuizoCompensaMesSeguinteEIrrfAbateOImposto()
    {
        using var t = new CarteiraTemp();
        t.Op("2024-01-10", 'C', "PETR4", 1000, 30m);
        t.Op("2024-02-10", 'V', "PETR4", 1000, 25m);   // 25 mil: prejuízo de 5 mil, sem isenção
        t.Op("2024-03-10", 'C', "VALE3", 1000, 20m);
        t.Op("2024-04-10", 'V', "VALE3", 1000, 30m);   // ganho de 10 mil

        var (_, meses) = t.C.Apurar(new DateTime(2024, 12, 31));

        var fev = Mes(meses, 2024, 2);
        Assert.Equal(5000m, fev.Comum.PrejuizoACompensar);
        Assert.Equal(1.25m, fev.Irrf11033ACompensar);    // 0,005% de 25 mil, sem imposto a abater
        var abr = Mes(meses, 2024, 4);
        // The April gain of 10,000 minus the 5,000 February loss leaves a base of 5,000, and 15%
        // of that is 750. The IRRF is 0.005% of the 30,000 sold, which is 1.50.
        Assert.Equal(5000m, abr.Comum.BaseCalculo);
        Assert.Equal(750m, abr.Comum.ImpostoDevido);
        Assert.Equal(1.50m, abr.Irrf11033Mes);
        Assert.Equal(747.25m, abr.ValorDarf);            // 750 − 1,50 − 1,25 de fevereiro
        // The DARF for April falls due on 31 May 2024, a Friday and the last business day of the
        // next month.
        Assert.Equal(new DateTime(2024, 5, 31), abr.VencimentoDarf);
    }

    [Fact]
    public void DarfAbaixoDe10SomaNoMesSeguinteQueVenceNoUltimoDiaUtil()
    {
        using var t = new CarteiraTemp();
        t.Op("2024-01-02", 'C', "BBAS3", 2100, 10m);
        t.Op("2024-01-20", 'V', "BBAS3", 2100, 10.02m);  // ganho 42: 6,30 − 1,05 de IRRF = 5,25
        t.Op("2024-02-01", 'C', "BBAS3", 2100, 10m);
        t.Op("2024-02-20", 'V', "BBAS3", 2100, 10.04m);  // ganho 84: 12,60 − 1,05 = 11,55

        var (_, meses) = t.C.Apurar(new DateTime(2024, 12, 31));

        var jan = Mes(meses, 2024, 1);
        Assert.Equal(0m, jan.ValorDarf);
        // The January tax of 5.25 is below the minimum, so no DARF is issued and the amount moves
        // to February.
        Assert.Equal(5.25m, jan.AcumuladoParaProximoMes);
        var fev = Mes(meses, 2024, 2);
        Assert.Equal(5.25m, fev.AcumuladoMesesAnteriores);
        // February's own 11.55 plus the 5.25 carried from January makes 16.80.
        Assert.Equal(16.80m, fev.ValorDarf);
        // Março de 2024: dia 29 é Sexta-feira Santa, então vence na quinta, 28.
        Assert.Equal(new DateTime(2024, 3, 28), fev.VencimentoDarf);
    }

    [Fact]
    public void DayTradeTemAliquotaDe20EIrrfDeUmPorCento()
    {
        using var t = new CarteiraTemp();
        t.Op("2024-05-06", 'C', "WEGE3", 1000, 40m);
        t.Op("2024-05-06", 'V', "WEGE3", 1000, 41m);

        var (_, meses) = t.C.Apurar(new DateTime(2024, 12, 31));

        var mai = Mes(meses, 2024, 5);
        Assert.Equal(1000m, mai.DayTrade.BaseCalculo);
        // A 1,000 day-trade gain at 20% is 200, and 1% of the gain gives 10 of IRRF. The day-trade
        // sale adds no 0.005% withholding, so the DARF is 190.
        Assert.Equal(200m, mai.DayTrade.ImpostoDevido);
        Assert.Equal(10m, mai.IrrfDtMes);
        Assert.Equal(0m, mai.Irrf11033Mes);
        Assert.Equal(190m, mai.ValorDarf);
    }

    [Fact]
    public void VendaEmParteDayTradeSoPoeORestoNaBaseDoIrrf0005()
    {
        using var t = new CarteiraTemp();
        // This purchase four days earlier builds the position that covers the 600 shares of the
        // later sale not matched in day trade.
        t.Op("2024-05-02", 'C', "WEGE3", 600, 40m);
        t.Op("2024-05-06", 'C', "WEGE3", 1000, 40m);
        t.Op("2024-05-06", 'V', "WEGE3", 1600, 41m);   // 1.000 em day trade, 600 vendidas da posição

        var (_, meses) = t.C.Apurar(new DateTime(2024, 12, 31));

        Assert.Equal(1.23m, Mes(meses, 2024, 5).Irrf11033Mes);   // 0,005% de 600 × 41
    }
}
