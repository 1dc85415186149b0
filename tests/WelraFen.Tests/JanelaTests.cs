using System.Reflection;
using WelraFen.App;
using WelraFen.App.Forms;
using WelraFen.App.Licenca;
using WelraFen.App.Telas;
using WelraFen.App.Ui;
using WelraFen.Core.Dominio;

namespace WelraFen.Tests;

public class JanelaTests
{
    /// <summary>
    /// CpfValido is given digits only, so the punctuated form is expected to fail. The last check
    /// digit of the third case is wrong, and the repeated-digit case passes the check-digit
    /// arithmetic but is still expected to be refused.
    /// </summary>
    [Theory]
    [InlineData("12345678909", true)]
    [InlineData("123.456.789-09", false)]   // o chamador passa só os dígitos
    [InlineData("12345678900", false)]
    [InlineData("11111111111", false)]
    public void CpfValido(string cpf, bool valido) => Assert.Equal(valido, CarteirasForm.CpfValido(cpf));

    [Fact]
    public void FormularioQueNaoSalvaDeixaOObjetoComoEstava()
    {
        // Corretagem is left at its default, and the final assertion expects it to be 0.
        var n = new Nota { Corretora = "XP", Emolumentos = 1m };
        // Each call adds one field bound by a getter and a setter; the decimal setters turn a null
        // value into 0.
        using var f = new FormularioDialog("Nota")
            .Texto("Corretora", () => n.Corretora, v => n.Corretora = v)
            .Decimal("Emolumentos", () => n.Emolumentos, v => n.Emolumentos = v ?? 0)
            .Decimal("Corretagem", () => n.Corretagem, v => n.Corretagem = v ?? 0);
        // Validar always returns a message, so the first Salvar is refused even though every field
        // holds a valid value.
        f.Validar = () => "Recusado.";
        // Primeiro a validação da tela recusa; depois o último campo é inválido; por fim, Cancelar.
        var passos = new Queue<string[]>([["Clear", "2,00", "3,00"], ["Clear", "2,00", "abc"]]);
        // Um timer fecha as mensagens de erro; o outro preenche e clica, e fica parado enquanto a mensagem está aberta.
        var avisos = new System.Windows.Forms.Timer { Interval = 50 };
        // Closes any open form whose caption matches the error message window, so a refused save
        // cannot leave the dialog blocked.
        avisos.Tick += (_, _) => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "WelraFen Invest")?.Close();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Ticks that fire before the dialog is shown do nothing.
            if (!f.Visible) return;
            // With the queue empty the timer stops, so the Cancel click happens only once and no
            // later tick touches a closed dialog.
            var botao = passos.Count == 0 ? "Cancelar" : "Salvar";
            if (passos.Count == 0) timer.Stop();
            else
            {
                // Boxes come back in tree order, which follows the order the fields were added, so
                // index 0 is Corretora and "Clear" is typed into it as plain text.
                var caixas = Todos(f).OfType<CaixaArredondada>().ToList();
                var textos = passos.Dequeue();
                for (var i = 0; i < textos.Length; i++) caixas[i].Text = textos[i];
            }
            // Buttons are matched by the start of their text.
            Todos(f).OfType<Button>().First(b => b.Text.StartsWith(botao)).PerformClick();
        };
        avisos.Start();
        timer.Start();

        // Both timers run inside this modal loop; Cancel is the only button that ends it in this
        // test.
        Assert.Equal(DialogResult.Cancel, f.ShowDialog());
        avisos.Stop();
        // Both steps were used, which shows that each Salvar was refused and left the dialog open.
        Assert.Empty(passos);
        Assert.Equal(("XP", 1m, 0m), (n.Corretora, n.Emolumentos, n.Corretagem));
    }

    /// <summary>
    /// Lists every descendant depth-first, each control followed by its own children; the root
    /// control is left out.
    /// </summary>
    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(f => new[] { f }.Concat(Todos(f)));

    [Fact]
    public void JanelaPrincipalMostraCadaTelaComSeusDados()
    {
        using var t = new CarteiraTemp();
        var nota = new Nota { Numero = "100", DataPregao = new DateTime(2024, 3, 15), Corretora = "XP", Emolumentos = 1m };
        nota.Operacoes.Add(new Operacao { Data = nota.DataPregao, Lado = Lado.Compra, Ticker = "PETR4", Quantidade = 1000, Preco = 30m, Corretora = "XP" });
        nota.Operacoes.Add(new Operacao { Data = nota.DataPregao, Lado = Lado.Compra, Ticker = "VALE3", Quantidade = 500, Preco = 60m, Corretora = "XP", Sequencia = 1 });
        t.C.SalvarNota(nota);
        // Selling the whole first purchase above its cost in the next month gives a taxable gain,
        // and that gain produces the DARF label checked below.
        t.Op("2024-04-10", 'V', "PETR4", 1000, 35m);
        t.C.SalvarAtivo(new Ativo { Ticker = "PETR4", Tipo = TipoAtivo.Acao, Nome = "PETROBRAS" });
        t.C.SalvarProvento(new Provento { Ticker = "VALE3", Tipo = TipoProvento.Dividendo, DataPagamento = new DateTime(2024, 6, 1), ValorBruto = 100m });
        t.C.SalvarProvento(new Provento { Ticker = "VALE3", Tipo = TipoProvento.Jcp, DataPagamento = new DateTime(2024, 9, 1), ValorBruto = 50m, IrRetido = 7.5m });
        t.C.SalvarEvento(new EventoCorporativo { Ticker = "VALE3", Tipo = TipoEvento.Desdobramento, Data = new DateTime(2024, 7, 1), Fator = 2 });
        t.C.SalvarResultadoBmf(new ResultadoBmf { Data = new DateTime(2024, 5, 2), Mercadoria = "WIN", ResultadoDayTrade = 300m });

        // Sessao opens the same file the seeding wrote, and its Motor and Carteira are what the
        // screens read.
        using var s = new Sessao(t.C.Caminho);
        using var janela = new JanelaPrincipal(s, new LicencaManager());
        janela.Show();
        // Lets pending layout and paint messages run before the controls are inspected.
        Application.DoEvents();

        Assert.Equal("painel", janela.Atual);
        Assert.Contains(Todos(janela).OfType<Label>(), l => l.Text.StartsWith("DARF a pagar") && l.Text.Contains("04/2024"));
        // Keeps a dashboard label so the test can later check that rebuilding the dashboard
        // disposed it.
        var cartao = Todos(janela).OfType<Label>().First(l => l.Text == "DARFs em aberto");
        // Rows expected for each screen key: operacoes counts the two trades of the note plus the
        // sale, and pendencias follows the engine's warnings instead of a fixed number.
        var esperado = new Dictionary<string, int>
        {
            ["painel"] = 2, ["importar"] = 0, ["notas"] = 1, ["operacoes"] = 3, ["carteira"] = 1, ["imposto"] = 1, ["declaracao"] = 1,
            ["proventos"] = 2, ["ativos"] = 2, ["eventos"] = 1, ["bmf"] = 1, ["situacao"] = 0, ["pendencias"] = s.Motor.Avisos.Count,
        };
        foreach (var (chave, linhas) in esperado)
        {
            janela.Mostrar(chave);
            Application.DoEvents();
            // Assumes the screen just shown has exactly one visible grid, and takes the first one
            // it finds.
            var grade = Todos(janela).OfType<DataGridView>().First(g => g.Visible);
            // Assert.True with a message, so a failure names the screen and both counts.
            Assert.True(linhas == grade.Rows.Count, $"{chave}: {grade.Rows.Count} linha(s), esperava {linhas}");
        }
        Assert.True(cartao.IsDisposed);   // o painel refeito descarta os cartões antigos
        // The second argument should select the row of that ticker in the assets grid.
        janela.Mostrar("ativos", "VALE3");
        var ativos = Todos(janela).OfType<DataGridView>().First(g => g.Visible);
        Assert.Equal("VALE3", ativos.CurrentRow.Cells["Ticker"].Value);

        // Minha carteira só consulta: sem Novo/Editar/Excluir.
        janela.Mostrar("carteira");
        Assert.DoesNotContain(Todos(janela).OfType<Button>(), b => b.Visible && b.Text.StartsWith("Excluir"));

        // Liquidar termo: o diálogo recebe o preço e salva, como o usuário faria.
        t.C.SalvarOperacao(new Operacao { Data = new DateTime(2024, 10, 1), Lado = Lado.Compra, Ticker = "BBAS3", Quantidade = 100, Preco = 50m, Mercado = Mercado.Termo, Corretora = "XP" });
        // The forward purchase was saved straight to the store, so the session is invalidated to
        // reload it before the screen is shown.
        s.Invalidar();
        janela.Mostrar("operacoes");
        var dialogo = new System.Windows.Forms.Timer { Interval = 50 };
        dialogo.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<FormularioDialog>().FirstOrDefault() is not { } f) return;
            dialogo.Stop();
            // The second box holds the price. Settling 100 shares bought at 50,00 at 52,00 gives
            // the gain of 200 asserted below.
            Todos(f).OfType<CaixaArredondada>().ElementAt(1).Text = "52,00";
            Todos(f).OfType<Button>().First(b => b.Text.StartsWith("Salvar")).PerformClick();
        };
        // Started before the click, because the menu item opens a modal dialog and PerformClick
        // returns only after that dialog closes.
        dialogo.Start();
        Todos(janela).OfType<DataGridView>().First(g => g.Visible).ContextMenuStrip.Items.Cast<ToolStripItem>()
            .First(i => i.Text.StartsWith("Liquidar termo")).PerformClick();
        Assert.Contains(s.Carteira.Operacoes(), o => o.Ticker == "BBAS3" && o.Lado == Lado.Venda && o.Mercado == Mercado.Termo && o.Quantidade == 100 && o.Preco == 52m);
        Assert.Contains(s.Motor.Realizacoes, r => r.Ticker == "BBAS3" && r.Ganho == 200m);

        // Um atalho da tela (Ctrl+S em Importar notas) chega a ela com o foco em qualquer controle.
        janela.Mostrar("importar");
        Keys? recebida = null;
        Todos(janela).OfType<TelaImportar>().Single().KeyDown += (_, e) => recebida = e.KeyData;
        // OnKeyDown is protected, so reflection raises it on the window itself; the assertion then
        // checks that the screen's KeyDown handler received the same key data.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(janela, [new KeyEventArgs(Keys.Control | Keys.S)]);
        Assert.Equal(Keys.Control | Keys.S, recebida);

        // Planejador: o preço digitado com ponto decimal vale 10,50, não 105.
        string? simulacao = null;
        var planejador = new System.Windows.Forms.Timer { Interval = 50 };
        planejador.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<PlanejadorDialog>().FirstOrDefault() is not { } p) return;
            planejador.Stop();
            var caixas = Todos(p).OfType<CaixaArredondada>().ToList();
            caixas[0].Text = "100";
            // With a dot read as the decimal point the receipt is 100 × 10,50 = 1.050,00; reading
            // it as a thousands separator would give 10.500,00.
            caixas[1].Text = "10.5";
            // The label is read while the dialog is still open, before Close.
            simulacao = Todos(p).OfType<Label>().First(l => l.Text.StartsWith("Receita da venda")).Text;
            p.Close();
        };
        // The planner is started from the dashboard grid's context menu, so that screen must be
        // the one showing.
        janela.Mostrar("painel");
        planejador.Start();
        Todos(janela).OfType<DataGridView>().First(g => g.Visible).ContextMenuStrip.Items.Cast<ToolStripItem>()
            .First(i => i.Text.StartsWith("Planejar venda")).PerformClick();
        Assert.Contains("1.050,00", simulacao);

        // Por último e sem processar mensagens: com a base vazia, a tela ofereceria o download.
        janela.Mostrar("base");
        // Either wording is accepted, depending on whether the reference base holds data.
        Assert.Contains(Todos(janela).OfType<Label>(), l => l.Visible && (l.Text.Contains("instrumentos") || l.Text.Contains("vazia")));
    }
}
