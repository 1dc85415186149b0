/*
 * Tests the average-cost engine through Apurar: partial sales, same-day day trades, options that
 * expire unexercised, and corporate events. Each test seeds CarteiraTemp with t.Op(date, side,
 * ticker, quantity, price and optionally costs and market), then reads Realizacoes, PosicaoAtual
 * and Movimentos.
 */
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;

namespace WelraFen.Tests;

public class PosicoesTests
{
    [Fact]
    public void CompraEVendaPeloCustoMedio()
    {
        using var t = new CarteiraTemp();
        // The sixth argument is added to the cost: 3.000 + 10 = 3.010.
        t.Op("2024-03-01", 'C', "PETR4", 100, 30m, 10m);
        t.Op("2024-03-05", 'C', "PETR4", 100, 40m, 10m);
        // The average is 7.020 / 200 = 35,10. The sale nets 2.500 − 5 = 2.495 against a cost of
        // 1.755, a gain of 740, and 150 shares remain at 35,10.
        t.Op("2024-03-20", 'V', "PETR4", 50, 50m, 5m);

        var (motor, _) = t.C.Apurar(new DateTime(2024, 12, 31));

        var r = Assert.Single(motor.Realizacoes);
        Assert.Equal(50, r.Quantidade);
        Assert.Equal(1755m, r.CustoAquisicao);          // (3010 + 4010) / 200 × 50
        Assert.Equal(2495m, r.ValorLiquidoVenda);
        Assert.Equal(740m, r.Ganho);
        var p = Assert.Single(motor.PosicaoAtual);
        Assert.Equal(150, p.Quantidade);
        Assert.Equal(35.1m, p.PrecoMedio);
    }

    [Fact]
    public void CompraEVendaNoMesmoDiaEDayTrade()
    {
        using var t = new CarteiraTemp();
        t.Op("2024-03-01", 'C', "VALE3", 200, 60m);
        t.Op("2024-03-10", 'C', "VALE3", 100, 62m);
        // The same-day buy and sell are matched as a day trade, so the 200 shares held from
        // earlier stay untouched.
        t.Op("2024-03-10", 'V', "VALE3", 100, 63m);

        var (motor, _) = t.C.Apurar(new DateTime(2024, 12, 31));

        var r = Assert.Single(motor.Realizacoes);
        Assert.Equal(Modalidade.DayTrade, r.Modalidade);
        Assert.Equal(OrigemResultado.DayTrade, r.Origem);
        Assert.Equal(100m, r.Ganho);                     // (63 − 62) × 100: o custo é o do dia, não o médio
        Assert.Equal(200, Assert.Single(motor.PosicaoAtual).Quantidade);
    }

    [Fact]
    public void OpcaoQueVenceViraPo()
    {
        using var t = new CarteiraTemp();
        t.C.SalvarAtivo(new Ativo { Ticker = "PETRD300", Tipo = TipoAtivo.Opcao, TipoOpcao = TipoOpcao.Compra, Vencimento = new DateTime(2024, 4, 19) });
        // 1.000 × 0,50 = 500 paid for an option that is never sold, so at expiry it becomes a loss
        // of −500 dated on the expiry day.
        t.Op("2024-03-01", 'C', "PETRD300", 1000, 0.50m, 0, Mercado.OpcaoCompra);

        var (motor, _) = t.C.Apurar(new DateTime(2024, 12, 31));

        var r = Assert.Single(motor.Realizacoes);
        Assert.Equal(OrigemResultado.OpcaoVencida, r.Origem);
        Assert.Equal(new DateTime(2024, 4, 19), r.Data);
        Assert.Equal(-500m, r.Ganho);
        Assert.DoesNotContain(motor.PosicaoAtual, p => p.Quantidade != 0);
        var m = Assert.Single(motor.Movimentos, m => m.Descricao.StartsWith("Vencimento"));
        // The expiry movement removes the whole quantity and leaves the position at zero, with a
        // zero average price.
        Assert.Equal((-1000m, 0m, 0m), (m.Quantidade, m.QtdApos, m.PrecoMedioApos));
    }

    [Fact]
    public void DesdobramentoBonificacaoETrocaDeCodigoMudamQuantidadeECusto()
    {
        using var t = new CarteiraTemp();
        t.Op("2024-01-10", 'C', "ITSA4", 100, 10m);
        // A split by 2 turns 100 shares into 200 at the same total cost of 1.000. The 10% bonus
        // adds 20 shares at 4,00, giving 220 shares and 1.080. The code change then moves
        // everything to the new ticker.
        t.C.SalvarEvento(new EventoCorporativo { Ticker = "ITSA4", Tipo = TipoEvento.Desdobramento, Data = new DateTime(2024, 2, 1), Fator = 2 });
        t.C.SalvarEvento(new EventoCorporativo { Ticker = "ITSA4", Tipo = TipoEvento.Bonificacao, Data = new DateTime(2024, 3, 1), Fator = 0.1m, ValorUnitario = 4m });
        t.C.SalvarEvento(new EventoCorporativo { Ticker = "ITSA4", Tipo = TipoEvento.TrocaCodigo, Data = new DateTime(2024, 4, 1), TickerDestino = "ITSB4" });

        var (motor, _) = t.C.Apurar(new DateTime(2024, 12, 31));

        var saida = Assert.Single(motor.Movimentos, m => m.Ticker == "ITSA4" && m.Data.Month == 4);
        // The old ticker closes with a single −220 movement and no realized result.
        Assert.Equal((-220m, 0m, 0m), (saida.Quantidade, saida.QtdApos, saida.PrecoMedioApos));
        var p = Assert.Single(motor.PosicaoAtual);
        Assert.Equal("ITSB4", p.Ticker);
        Assert.Equal(220, p.Quantidade);                 // 100 × 2 + 10%
        Assert.Equal(1080m, p.CustoTotal);               // 1000 + 20 × 4,00
        Assert.Empty(motor.Realizacoes);
    }
}
