/*
 * Tests ImportadorB3.Importar on the trading and movement exports, each written as typed xlsx and
 * as pt-BR csv. It checks the mapping to operations, proceeds, corporate events and warnings, and
 * it dedupes against existing data with the TelaImportar keys. It also checks that an unknown
 * header is rejected and that the imported data changes positions after calculation.
 */
using System.Globalization;
using System.Text;
using MiniExcelLibs;
using WelraFen.App.Telas;
using WelraFen.Core.Dominio;
using WelraFen.Core.Notas;

namespace WelraFen.Tests;

public class ImportadorB3Tests
{
    static readonly string[] CabNegociacao = ["Data do Negócio", "Tipo de Movimentação", "Mercado", "Prazo/Vencimento", "Instituição", "Código de Negociação", "Quantidade", "Preço", "Valor"];
    /// <summary>
    /// The rows are a round lot, a fractional trade whose ticker ends in F, and a sale of a call
    /// option with an expiry date.
    /// </summary>
    static readonly object[][] Negocios =
    [
        [new DateTime(2024, 1, 10), "Compra", "Mercado à Vista", "-", "XP INVESTIMENTOS CCTVM S/A", "PETR4", 100, 30m, 3000m],
        [new DateTime(2024, 1, 11), "Compra", "Mercado Fracionário", "-", "XP INVESTIMENTOS CCTVM S/A", "PETR4F", 5, 31m, 155m],
        [new DateTime(2024, 2, 20), "Venda", "Opção de Compra", "15/03/2024", "XP INVESTIMENTOS CCTVM S/A", "PETRC350E", 1000, 0.5m, 500m],
    ];
    static readonly string[] CabMovimentacao = ["Entrada/Saída", "Data", "Movimentação", "Produto", "Instituição", "Quantidade", "Preço unitário", "Valor da Operação"];
    const string Petr = "PETR4 - PETROLEO BRASILEIRO S.A. PETROBRAS";
    /// <summary>
    /// The rows are a settlement transfer, a dividend, JCP, a split with "-" in the price cells, a
    /// bonus, a fractional auction and an incorporation of another ticker.
    /// </summary>
    static readonly object[][] Movimentos =
    [
        ["Credito", new DateTime(2024, 1, 12), "Transferência - Liquidação", Petr, "XP INVESTIMENTOS CCTVM S/A", 100, 30m, 3000m],
        ["Credito", new DateTime(2024, 5, 15), "Dividendo", Petr, "XP INVESTIMENTOS CCTVM S/A", 105, 0.5m, 52.5m],
        ["Credito", new DateTime(2024, 5, 20), "Juros Sobre Capital Próprio", Petr, "XP INVESTIMENTOS CCTVM S/A", 105, 0.2m, 21m],
        ["Credito", new DateTime(2024, 6, 3), "Desdobro", Petr, "XP INVESTIMENTOS CCTVM S/A", 105, "-", "-"],
        ["Credito", new DateTime(2024, 7, 1), "Bonificação em Ativos", Petr, "XP INVESTIMENTOS CCTVM S/A", 21, 10m, 210m],
        ["Credito", new DateTime(2024, 7, 2), "Leilão de Fração", Petr, "XP INVESTIMENTOS CCTVM S/A", 0.4m, 12m, 4.8m],
        ["Credito", new DateTime(2024, 8, 5), "Incorporação", "XPTO3 - XPTO S.A.", "XP INVESTIMENTOS CCTVM S/A", 10, "-", "-"],
    ];

    /// <summary>Grava a tabela como a Área do Investidor exporta: .xlsx com números e datas, ou .csv com texto pt-BR
    /// (UTF-8 sem BOM, ou na codificação dada).</summary>
    static string Gravar(string pasta, string nome, string ext, string[] cab, object[][] linhas, Encoding? codificacao = null)
    {
        // For xlsx, each row becomes a dictionary keyed by header, so MiniExcel writes the header
        // row and keeps numbers and dates typed.
        var arquivo = Path.Combine(pasta, nome + "." + ext);
        if (ext == "xlsx")
            MiniExcel.SaveAs(arquivo, linhas.Select(l => cab.Select((c, i) => (c, l[i])).ToDictionary(x => x.c, x => x.Item2)).ToList());
        else
        {
            // In csv every cell is text. Dates become dd/MM/yyyy, and decimals use pt-BR
            // separators, so 3000m gives "3.000,00" and 0.4m gives "0,40", with up to eight
            // decimals kept. Other values use Convert.ToString in pt-BR.
            var br = new CultureInfo("pt-BR");
            string T(object v) => v switch { DateTime d => d.ToString("dd/MM/yyyy"), decimal m => m.ToString("#,0.00######", br), _ => Convert.ToString(v, br)! };
            // The header line goes first and every row is joined with ';'. With no encoding given,
            // the file is UTF-8 without a BOM.
            File.WriteAllLines(arquivo, new[] { string.Join(";", cab) }.Concat(linhas.Select(l => string.Join(";", l.Select(T)))), codificacao ?? new UTF8Encoding(false));
        }
        return arquivo;
    }

    [Theory]
    [InlineData("xlsx")]
    [InlineData("csv")]
    public void NegociacaoViraOperacoesSemCusto(string ext)
    {
        using var t = new CarteiraTemp();

        var r = ImportadorB3.Importar(Gravar(t.Pasta, "negociacao", ext, CabNegociacao, Negocios));

        Assert.Empty(r.Proventos);
        Assert.Empty(r.Avisos);
        Assert.Equal(3, r.Operacoes.Count);
        var (a, f, o) = (r.Operacoes[0], r.Operacoes[1], r.Operacoes[2]);
        // Costs come out as zero because the trading export carries no fees.
        Assert.Equal((new DateTime(2024, 1, 10), Lado.Compra, Mercado.Vista, "PETR4", 100m, 30m, 0m, "XP INVESTIMENTOS CCTVM S/A"),
            (a.Data, a.Lado, a.Mercado, a.Ticker, a.Quantidade, a.Preco, a.Custos, a.Corretora));
        // The fractional row keeps its own market but loses the F suffix, so it counts as the same
        // ticker as the round lot.
        Assert.Equal((Mercado.Fracionario, "PETR4", 31m), (f.Mercado, f.Ticker, f.Preco));
        // The option sale keeps its market and price, and its ticker drops the final letter shown
        // in the file.
        Assert.Equal((Lado.Venda, Mercado.OpcaoCompra, "PETRC350", 0.5m), (o.Lado, o.Mercado, o.Ticker, o.Preco));
    }

    [Theory]
    [InlineData("xlsx")]
    [InlineData("csv")]
    public void MovimentacaoViraProventosEventosELeilao(string ext)
    {
        using var t = new CarteiraTemp();

        // .csv como o Excel em português grava: ';', vírgula decimal e Windows-1252.
        var r = ImportadorB3.Importar(Gravar(t.Pasta, "movimentacao", ext, CabMovimentacao, Movimentos, Encoding.GetEncoding(1252)));

        // The settlement transfer yields no proceed or operation, so only the dividend and the JCP
        // come out.
        Assert.Equal([(TipoProvento.Dividendo, 52.5m), (TipoProvento.Jcp, 21m)], r.Proventos.Select(p => (p.Tipo, p.ValorBruto)));
        Assert.All(r.Proventos, p => Assert.Equal("PETR4", p.Ticker));
        // The split has "-" for a price and is read with unit value 0. The bonus keeps its
        // quantity of 21 and its unit value of 10.
        Assert.Equal([(TipoEvento.Desdobramento, 105m, 0m), (TipoEvento.Bonificacao, 21m, 10m)],
            r.Eventos.Select(e => (e.Tipo, e.QuantidadeAjuste!.Value, e.ValorUnitario)));
        var leilao = Assert.Single(r.Operacoes);
        // The fractional auction becomes a sale of 0.4 shares at 12.
        Assert.Equal((Lado.Venda, Mercado.Leilao, 0.4m, 12m), (leilao.Lado, leilao.Mercado, leilao.Quantidade, leilao.Preco));
        // The incorporation is not imported and leaves one warning that names the ticker.
        var aviso = Assert.Single(r.Avisos);
        Assert.Contains("XPTO3", aviso);
        Assert.Contains("F10", aviso);
    }

    [Fact]
    public void ONegocioDaNotaEOProventoDeOutroFormatoNaoEntramDeNovo()
    {
        using var t = new CarteiraTemp();
        // The note already holds the same purchase as the first trading row, on the same date,
        // with the same ticker, quantity and price.
        var nota = new Nota { Numero = "1", DataPregao = new DateTime(2024, 1, 10), Corretora = "XP" };
        nota.Operacoes.Add(new Operacao { Data = nota.DataPregao, Lado = Lado.Compra, Ticker = "PETR4", Quantidade = 100, Preco = 30.00m, Corretora = "XP" });
        t.C.SalvarNota(nota);
        var chavesOp = t.C.Operacoes().Select(TelaImportar.ChaveOp).ToHashSet();

        var neg = ImportadorB3.Importar(Gravar(t.Pasta, "negociacao", "xlsx", CabNegociacao, Negocios));
        // The movement file is imported twice, as csv and then as xlsx. The key sets are rebuilt
        // each pass from what was saved, so the second pass saves nothing.
        foreach (var ext in new[] { "csv", "xlsx" })
        {
            var chavesProv = t.C.Proventos().Select(TelaImportar.ChaveProv).ToHashSet();
            var chavesEvt = t.C.Eventos().Select(TelaImportar.ChaveEvt).ToHashSet();
            var mov = ImportadorB3.Importar(Gravar(t.Pasta, "movimentacao", ext, CabMovimentacao, Movimentos));
            // HashSet.Add returns false for a key already present, so only new proceeds pass the
            // filter.
            foreach (var p in mov.Proventos.Where(p => chavesProv.Add(TelaImportar.ChaveProv(p)))) t.C.SalvarProvento(p);
            foreach (var e in mov.Eventos.Where(e => chavesEvt.Add(TelaImportar.ChaveEvt(e)))) t.C.SalvarEvento(e);
        }

        // The round-lot purchase matches the note and is filtered out. The remaining PETR4 is the
        // fractional row and the other is the option.
        Assert.Equal(["PETR4", "PETRC350"], neg.Operacoes.Where(o => chavesOp.Add(TelaImportar.ChaveOp(o))).Select(o => o.Ticker));
        // Only two proceeds exist after both passes.
        Assert.Equal(2, t.C.Proventos().Count);
        // Single fails if the bonus event was saved twice.
        Assert.Single(t.C.Eventos(), e => e.Tipo == TipoEvento.Bonificacao);
    }

    [Fact]
    public void ArquivoSemCabecalhoConhecidoFalhaComMensagemClara()
    {
        using var t = new CarteiraTemp();
        var arquivo = Path.Combine(t.Pasta, "outro.csv");
        // Neither expected header is present in this file.
        File.WriteAllLines(arquivo, ["Nome;Valor", "x;1"]);

        var ex = Assert.Throws<InvalidDataException>(() => ImportadorB3.Importar(arquivo));
        // The error message names the expected export so the user can pick the right file.
        Assert.Contains("Negociação", ex.Message);
    }

    [Fact]
    public void ExtratoGravadoNaCarteiraMudaAsPosicoes()
    {
        using var t = new CarteiraTemp();
        var neg = ImportadorB3.Importar(Gravar(t.Pasta, "negociacao", "xlsx", CabNegociacao, Negocios));
        var mov = ImportadorB3.Importar(Gravar(t.Pasta, "movimentacao", "csv", CabMovimentacao, Movimentos));

        foreach (var o in neg.Operacoes.Concat(mov.Operacoes)) t.C.SalvarOperacao(o);
        foreach (var p in mov.Proventos) t.C.SalvarProvento(p);
        foreach (var e in mov.Eventos) t.C.SalvarEvento(e);
        var (motor, _) = t.C.Apurar(new DateTime(2024, 12, 31));

        var petr = motor.PosicaoAtual.Single(p => p.Ticker == "PETR4");
        Assert.Equal(230.6m, petr.Quantidade);                   // 105 + 105 do desdobro + 21 bonificadas − 0,4 em leilão
        // The option's expiry of 15/03/2024 falls before the cutoff, so the sold option expires
        // and the whole 500 premium is gain.
        Assert.Contains(motor.Realizacoes, x => x.Ticker == "PETRC350" && x.Origem == Core.Calculo.OrigemResultado.OpcaoVencida && x.Ganho == 500m);
        // The auction sale of 0.4 shares is realized as a PETR4 sale.
        Assert.Contains(motor.Realizacoes, x => x.Ticker == "PETR4" && x.Quantidade == 0.4m);
    }
}
