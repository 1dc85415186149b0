using WelraFen.App;
using WelraFen.App.Forms;
using WelraFen.App.Licenca;
using WelraFen.Core.Dominio;

namespace WelraFen.Tests;

public class JanelaTests
{
    [Theory]
    [InlineData("12345678909", true)]
    [InlineData("123.456.789-09", false)]   // o chamador passa só os dígitos
    [InlineData("12345678900", false)]
    [InlineData("11111111111", false)]
    public void CpfValido(string cpf, bool valido) => Assert.Equal(valido, CarteirasForm.CpfValido(cpf));

    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(f => new[] { f }.Concat(Todos(f)));

    [Fact]
    public void JanelaPrincipalMostraCadaTelaComSeusDados()
    {
        using var t = new CarteiraTemp();
        var nota = new Nota { Numero = "100", DataPregao = new DateTime(2024, 3, 15), Corretora = "XP", Emolumentos = 1m };
        nota.Operacoes.Add(new Operacao { Data = nota.DataPregao, Lado = Lado.Compra, Ticker = "PETR4", Quantidade = 1000, Preco = 30m, Corretora = "XP" });
        nota.Operacoes.Add(new Operacao { Data = nota.DataPregao, Lado = Lado.Compra, Ticker = "VALE3", Quantidade = 500, Preco = 60m, Corretora = "XP", Sequencia = 1 });
        t.C.SalvarNota(nota);
        t.Op("2024-04-10", 'V', "PETR4", 1000, 35m);
        t.C.SalvarAtivo(new Ativo { Ticker = "PETR4", Tipo = TipoAtivo.Acao, Nome = "PETROBRAS" });
        t.C.SalvarProvento(new Provento { Ticker = "VALE3", Tipo = TipoProvento.Dividendo, DataPagamento = new DateTime(2024, 6, 1), ValorBruto = 100m });
        t.C.SalvarProvento(new Provento { Ticker = "VALE3", Tipo = TipoProvento.Jcp, DataPagamento = new DateTime(2024, 9, 1), ValorBruto = 50m, IrRetido = 7.5m });
        t.C.SalvarEvento(new EventoCorporativo { Ticker = "VALE3", Tipo = TipoEvento.Desdobramento, Data = new DateTime(2024, 7, 1), Fator = 2 });
        t.C.SalvarResultadoBmf(new ResultadoBmf { Data = new DateTime(2024, 5, 2), Mercadoria = "WIN", ResultadoDayTrade = 300m });

        using var s = new Sessao(t.C.Caminho);
        using var janela = new JanelaPrincipal(s, new LicencaManager());
        janela.Show();
        Application.DoEvents();

        Assert.Equal("painel", janela.Atual);
        Assert.Contains(Todos(janela).OfType<Label>(), l => l.Text.StartsWith("DARF a pagar") && l.Text.Contains("04/2024"));
        var esperado = new Dictionary<string, int>
        {
            ["painel"] = 2, ["importar"] = 0, ["notas"] = 1, ["operacoes"] = 3, ["carteira"] = 1, ["imposto"] = 1, ["declaracao"] = 1,
            ["proventos"] = 2, ["ativos"] = 2, ["eventos"] = 1, ["bmf"] = 1, ["situacao"] = 0, ["pendencias"] = s.Motor.Avisos.Count,
        };
        foreach (var (chave, linhas) in esperado)
        {
            janela.Mostrar(chave);
            Application.DoEvents();
            var grade = Todos(janela).OfType<DataGridView>().First(g => g.Visible);
            Assert.True(linhas == grade.Rows.Count, $"{chave}: {grade.Rows.Count} linha(s), esperava {linhas}");
        }
        janela.Mostrar("ativos", "VALE3");
        var ativos = Todos(janela).OfType<DataGridView>().First(g => g.Visible);
        Assert.Equal("VALE3", ativos.CurrentRow.Cells["Ticker"].Value);

        // Por último e sem processar mensagens: com a base vazia, a tela ofereceria o download.
        janela.Mostrar("base");
        Assert.Contains(Todos(janela).OfType<Label>(), l => l.Visible && (l.Text.Contains("instrumentos") || l.Text.Contains("vazia")));
    }
}
