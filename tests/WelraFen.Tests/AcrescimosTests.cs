/*
 * Checks the fine and interest added to a late DARF. The first test loads the monthly SELIC table
 * from a JSON cache file and traces fine, interest and total. The second test covers a delay
 * inside one month, a zero-day delay, and a payment whose needed SELIC months are missing.
 */
using WelraFen.Core.Calculo;

namespace WelraFen.Tests;

public class AcrescimosTests
{
    [Fact]
    public async Task DarfAtrasadoUsaSelicDoCacheQuandoARedeFalha()
    {
        using var t = new CarteiraTemp();
        var cache = Path.Combine(t.Pasta, "selic.json");
        // The cache holds a JSON array with one entry per month, and each entry has text fields
        // data and valor; the assertion below shows that 01/02/2024 maps to the key (2024, 2).
        File.WriteAllText(cache, """[{"data":"01/01/2024","valor":"0.97"},{"data":"01/02/2024","valor":"0.80"},{"data":"01/03/2024","valor":"0.83"}]""");

        var selic = await Acrescimos.SelicMensalAsync(cache);   // esta máquina não alcança a API do BCB
        // Due 31 Jan and paid 10 Apr gives 70 days, so the fine is 20% of 1000 = 200. Interest is
        // 0.80 + 0.83 + 1 = 2.63%, or 26.30. The total is 1000 + 200 + 26.30 = 1226.30.
        var r = Acrescimos.Calcular(1000m, new DateTime(2024, 1, 31), new DateTime(2024, 4, 10), selic);

        Assert.Equal(0.80m, selic[(2024, 2)]);
        Assert.Equal(70, r.DiasAtraso);
        Assert.Equal(20m, r.PercentualMulta);                    // 0,33% × 70 passa do teto de 20%
        Assert.Equal(200m, r.Multa);
        Assert.Equal(2.63m, r.PercentualJuros);                  // fevereiro + março + 1% do mês do pagamento
        Assert.Equal(1226.30m, r.Total);
    }

    [Fact]
    public void AtrasoNoMesmoMesSoTemMultaESemSelicFalha()
    {
        var vazio = new Dictionary<(int ano, int mes), decimal>();

        // Ten days at 0.33% gives 3.30% of 500 = 16.50, and no interest is due because payment
        // falls in the due month.
        var r = Acrescimos.Calcular(500m, new DateTime(2024, 5, 10), new DateTime(2024, 5, 20), vazio);

        Assert.Equal((3.30m, 16.50m, 0m), (r.PercentualMulta, r.Multa, r.Juros));
        Assert.Equal(0m, Acrescimos.Calcular(500m, new DateTime(2024, 5, 10), new DateTime(2024, 5, 10), vazio).Multa);
        // Paying in July needs the June rate, so an empty table makes Calcular throw instead of
        // charging zero interest.
        Assert.Throws<InvalidOperationException>(() => Acrescimos.Calcular(500m, new DateTime(2024, 5, 10), new DateTime(2024, 7, 1), vazio));
    }
}
