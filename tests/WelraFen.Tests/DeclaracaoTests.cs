/*
 * Builds the 2024 annual declaration from the calculation result and the portfolio's assets,
 * proceeds and paid DARFs. The test checks one good, one short-sale debt, an exempt dividend and
 * net JCP, and it excludes a payment made after the year.
 */
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;

namespace WelraFen.Tests;

public class DeclaracaoTests
{
    [Fact]
    public void BensDividasEProventosDoAno()
    {
        using var t = new CarteiraTemp();
        t.C.SalvarAtivo(new Ativo { Ticker = "PETR4", Tipo = TipoAtivo.Acao, Nome = "PETROBRAS", Cnpj = "33.000.167/0001-01" });
        t.C.SalvarAtivo(new Ativo { Ticker = "VALE3", Tipo = TipoAtivo.Acao, Nome = "VALE" });
        // 100 shares at 20 bought in 2023 give a previous-year value of 2000. The purchase of 100
        // at 30 in 2024 raises the cost to 5000, an average of 25.
        t.Op("2023-06-01", 'C', "PETR4", 100, 20m);
        t.Op("2024-03-01", 'C', "PETR4", 100, 30m);
        t.Op("2024-11-01", 'V', "VALE3", 50, 60m);       // venda a descoberto em aberto em 31/12
        t.C.SalvarProvento(new Provento { Ticker = "PETR4", Tipo = TipoProvento.Dividendo, DataPagamento = new DateTime(2024, 5, 20), ValorBruto = 150m });
        t.C.SalvarProvento(new Provento { Ticker = "PETR4", Tipo = TipoProvento.Jcp, DataPagamento = new DateTime(2024, 8, 20), ValorBruto = 100m, IrRetido = 15m });
        // Paid in January 2025, this dividend must stay out of the 2024 income lines.
        t.C.SalvarProvento(new Provento { Ticker = "PETR4", Tipo = TipoProvento.Dividendo, DataPagamento = new DateTime(2025, 1, 20), ValorBruto = 99m });

        // The cutoff lies after the declared year, so operations and proceeds beyond 2024 also
        // reach the declaration.
        var (motor, meses) = t.C.Apurar(new DateTime(2025, 6, 30));
        var d = DeclaracaoAnual.Montar(2024, motor, meses, t.C.Ativos(), t.C.Proventos(), t.C.DarfsPagos());

        // The VALE3 short position is not a good, so PETR4 is the only one.
        var bem = Assert.Single(d.Bens);
        Assert.Equal(("03", "01", "PETR4"), (bem.Grupo, bem.Codigo, bem.Ticker));
        Assert.Equal(2000m, bem.SituacaoAnterior);
        Assert.Equal(5000m, bem.SituacaoAtual);
        Assert.StartsWith("200 ações PETR4 (PETROBRAS), custo médio de R$ 25", bem.Discriminacao);
        var divida = Assert.Single(d.Dividas);
        Assert.Equal(("16", "VALE3", -50m), (divida.Codigo, divida.Ticker, divida.Quantidade));
        // The open short of 50 shares sold at 60 is declared as a debt of 3000.
        Assert.Equal(3000m, divida.SituacaoAtual);
        Assert.Contains(d.Isentos, l => l.Codigo == "09" && l.Valor == 150m);
        // JCP is listed net of withholding: 100 − 15 = 85.
        Assert.Contains(d.Exclusivos, l => l.Codigo == "10" && l.Valor == 85m);
        Assert.DoesNotContain(d.Isentos, l => l.Valor == 99m);
    }
}
