/*
 * Home dashboard that rebuilds a row of clickable status cards and a grid of recent months on
 * every Atualizar call. It draws on the session's monthly results, the portfolio's paid DARFs, and
 * the engine's positions and warnings. Cards and header buttons call the navigation callback with
 * a screen key such as "imposto" or "carteira", and the grid's context menu either navigates the
 * same way or opens modal dialogs that are disposed when closed.
 */
using WelraFen.App.Ui;
using WelraFen.Core.Dominio;

namespace WelraFen.App.Telas;

/// <summary>Painel: cards de status + resumo dos últimos meses.</summary>
public sealed class TelaPainel : UserControl, ITela
{
    private readonly Sessao _s;
    /// <summary>
    /// Navigation callback; it receives the key of the screen to open.
    /// </summary>
    private readonly Action<string> _ir;
    private readonly FlowLayoutPanel _cards = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = UiTheme.Fundo, Padding = new Padding(0, 0, 0, 8) };
    private readonly DataGridView _g = UiTheme.Grade(listradas: true);

    public TelaPainel(Sessao s, Action<string> ir)
    {
        _s = s; _ir = ir; BackColor = UiTheme.Fundo;
        var btnImportar = UiTheme.Botao("Importar notas  (F2)", true);
        var btnImposto = UiTheme.Botao("Imposto de renda  (F5)");
        btnImportar.Click += (_, _) => ir("importar");
        btnImposto.Click += (_, _) => ir("imposto");

        UiTheme.Col(_g, "Mês", "Mes", null, 100, false);
        UiTheme.Col(_g, "Resultado comum", "Comum", "N2", 140, false);
        UiTheme.Col(_g, "Day trade", "DT", "N2", 120, false);
        UiTheme.Col(_g, "FII", "Fii", "N2", 110, false);
        UiTheme.Col(_g, "Ganho isento", "Isento", "N2", 120, false);
        UiTheme.Col(_g, "DARF", "Darf", "N2", 110, false);
        UiTheme.Col(_g, "Vencimento", "Venc", null, 0, false);
        UiTheme.ColorirSinal(_g, "Comum", "DT", "Fii");

        var m = MenuContexto.ParaGrade(_g);
        m.Item("Abrir Imposto de renda", "\uE1D0", () => ir("imposto"), true);
        m.Item("Abrir Declaração anual", "\uE9F9", () => ir("declaracao"));
        m.Separador();
        m.Item("Agenda de DARF", "\uE9F9", () => { using var d = new AgendaDarfDialog(_s); d.ShowDialog(this); });
        m.Item("Planejar venda / isenção", "\uE9D2", () => { using var d = new PlanejadorDialog(_s); d.ShowDialog(this); });

        var secao = new Label { Text = "Últimos meses com movimento", Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Dock = DockStyle.Top, Height = 28 };
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        corpo.Controls.Add(UiTheme.Cartao_(_g, new Padding(4)));
        corpo.Controls.Add(secao);
        // Controls added later dock first, so the header lands at the very top, the cards below
        // it, and the body fills what remains.
        Controls.Add(corpo);
        Controls.Add(_cards);
        // Only the first space-separated word of the portfolio name is used; an empty name leaves
        // just "Olá, ".
        Controls.Add(UiTheme.Cabecalho("Olá, " + s.Carteira.Nome.Split(' ')[0], "Resumo da carteira e do imposto.",
            btnImposto, btnImportar));
    }

    public void Atualizar()
    {
        // Competences whose DARF is recorded as paid; these are left out of the open total and
        // marked in the grid.
        var pagos = _s.Carteira.DarfsPagos().Select(p => p.Competencia).ToHashSet();
        var comDarf = _s.Meses.Where(m => m.ValorDarf > 0 && !pagos.Contains(m.Competencia)).ToList();
        // A DARF counts as overdue only when its due date is before today, so one due today is
        // still just open.
        var vencidos = comDarf.Where(m => m.VencimentoDarf < DateTime.Today).ToList();
        var atual = _s.Meses.LastOrDefault();
        int ano = DateTime.Today.Year;

        // The old cards are disposed, which also takes them out of the panel.
        while (_cards.Controls.Count > 0) _cards.Controls[0].Dispose();
        // With two open months and one of them overdue, the footer reads "2 mês(es) • 1
        // vencido(s)!" in red. With none overdue it shows the earliest due date in orange, and
        // with none open it shows green "Nada pendente".
        Card("DARFs em aberto", comDarf.Sum(m => m.ValorDarf).ToString("C2"),
            comDarf.Count == 0 ? "Nada pendente"
                : $"{comDarf.Count} mês(es){(vencidos.Count > 0 ? $" • {vencidos.Count} vencido(s)!" : $" • próximo {comDarf.Min(m => m.VencimentoDarf):dd/MM}")}",
            vencidos.Count > 0 ? UiTheme.Vermelho : comDarf.Count > 0 ? UiTheme.Laranja : UiTheme.Verde, "imposto");
        Card($"Imposto devido em {ano}", _s.Meses.Where(m => m.Ano == ano).Sum(m => m.TotalImpostoDevido + m.FiiImpostoDevido).ToString("C2"),
            $"Ganho isento: {_s.Meses.Where(m => m.Ano == ano).Sum(m => m.GanhoIsentoAcoes):C2}", UiTheme.Primaria, "imposto");
        // Carried-forward losses come from the last month only; with no months at all, each part
        // falls back to 0.
        Card("Prejuízo a compensar", ((atual?.Comum.PrejuizoACompensar ?? 0) + (atual?.DayTrade.PrejuizoACompensar ?? 0) + (atual?.FiiPrejuizoACompensar ?? 0)).ToString("C2"),
            $"Comum {atual?.Comum.PrejuizoACompensar ?? 0:N2} • DT {atual?.DayTrade.PrejuizoACompensar ?? 0:N2} • FII {atual?.FiiPrejuizoACompensar ?? 0:N2}",
            UiTheme.Sub, "imposto");
        // Cost sums only positions with positive quantity, while the footer counts every entry in
        // PosicaoAtual.
        Card("Carteira (custo)", _s.Motor.PosicaoAtual.Where(p => p.Quantidade > 0).Sum(p => p.CustoTotal).ToString("C2"),
            $"{_s.Motor.PosicaoAtual.Count} ativo(s)", UiTheme.Primaria, "carteira");
        // Only warnings marked Grave count as pending items.
        int graves = _s.Motor.Avisos.Count(a => a.Grave);
        Card("Pendências", graves.ToString(), graves == 0 ? "Tudo certo" : "Conferir — podem alterar o imposto",
            graves > 0 ? UiTheme.Vermelho : UiTheme.Verde, "pendencias");

        // Keeps months that TelaImposto.Relevante accepts, takes the last 12 and reverses them so
        // the last month is listed first. Venc stays blank when there is no DARF and gets "
        // (pago)" when that competence is paid.
        _g.DataSource = _s.Meses.Where(TelaImposto.Relevante).TakeLast(12).Reverse().Select(m => new
        {
            Mes = new DateTime(m.Ano, m.Mes, 1).ToString("MMM/yyyy"),
            Comum = m.Comum.ResultadoLiquido, DT = m.DayTrade.ResultadoLiquido, Fii = m.FiiResultado,
            Isento = m.GanhoIsentoAcoes, Darf = m.ValorDarf,
            Venc = m.ValorDarf > 0 ? m.VencimentoDarf.ToString("dd/MM/yyyy") + (pagos.Contains(m.Competencia) ? " (pago)" : "") : ""
        }).ToList();
    }

    private void Card(string titulo, string valor, string rodape, Color cor, string destino)
    {
        var card = new PainelArredondado { Width = 250, Height = 116, Margin = new Padding(0, 0, 14, 14), Padding = new Padding(16, 12, 12, 10), Cursor = Cursors.Hand };
        var lt = new Label { Text = titulo, Dock = DockStyle.Top, Height = 22, ForeColor = UiTheme.Sub, Font = UiTheme.Base };
        var lv = new Label { Text = valor, Dock = DockStyle.Top, Height = 40, ForeColor = cor, Font = UiTheme.NumeroGrande };
        var ls = new Label { Text = rodape, Dock = DockStyle.Bottom, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo };
        card.Controls.Add(ls); card.Controls.Add(lv); card.Controls.Add(lt);
        // Each label covers part of the card and takes its own clicks, so the handler is attached
        // to all four controls.
        foreach (Control c in new Control[] { card, lt, lv, ls }) c.Click += (_, _) => _ir(destino);
        _cards.Controls.Add(card);
    }
}
