/*
 * Shows the yearly income-tax screen: a grid of monthly assessments for the chosen year, plus tabs
 * with the selected month's trades and two sheets pivoted by month. Atualizar reloads the
 * paid-DARF records and the list of years, then Preencher binds the month rows, both sheets and
 * the summary line. Situacao reads the records that Atualizar loaded into _pagos, so payment
 * status is only as fresh as the last Atualizar. Every DARF action reads the current month row
 * through MesSelecionado and stops when that month has no DARF value. CriarDialogoSicalc is
 * static, so it builds the Sicalc helper dialog without needing the screen.
 */
using System.Data;
using WelraFen.App.Ui;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using WelraFen.Core.Relatorios;
using static WelraFen.App.Ui.UiTheme;

namespace WelraFen.App.Telas;

public sealed class TelaImposto : UserControl, ITela
{
    /// <summary>
    /// Session that supplies the portfolio, the computed months and the calculation engine to every
    /// action on this screen.
    /// </summary>
    private readonly Sessao _s;
    private const string SicalcUrl = "https://sicalc.receita.fazenda.gov.br/sicalc/principal";

    private readonly ComboArredondado _ano = new() { Width = 120, Height = 36 };
    /// <summary>
    /// The first grid lists the months; the other three are the realizations of the selected month
    /// and the two pivoted sheets.
    /// </summary>
    private readonly DataGridView _gMeses = Grade(true), _gReal = Grade(true), _gFicha = Grade(true), _gFii = Grade(true);
    private readonly Label _resumo = new() { Dock = DockStyle.Bottom, Height = 28, ForeColor = Sub, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    /// <summary>
    /// Fixed pt-BR culture, so month names in LinhaMes and the Pivot column headers do not depend
    /// on the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    public TelaImposto(Sessao s)
    {
        _s = s;
        BackColor = Fundo;

        // Buttons are wired by index below and are passed to Cabecalho in reverse order.
        var acoes = new[]
        {
            Botao("Gerar DARF  (Ctrl+D)", true),
            Botao("Emitir no Sicalc"),
            Botao("Registrar pagamento"),
            Botao("DARF em atraso..."),
            Botao("Relatório do ano (PDF)"),
        };
        acoes[0].Click += (_, _) => GerarDarf(null);
        acoes[1].Click += (_, _) => Sicalc();
        acoes[2].Click += (_, _) => RegistrarPagamento();
        acoes[3].Click += (_, _) => Atraso();
        acoes[4].Click += (_, _) => Relatorio();
        // Every change of year rebuilds all grids through Preencher.
        _ano.Combo.SelectedIndexChanged += (_, _) => Preencher();

        // Columns bind to LinhaMes properties by name, so nameof keeps the binding valid if a
        // property is renamed.
        Col(_gMeses, "Mês", nameof(LinhaMes.Mes), width: 85);
        Col(_gMeses, "Situação", nameof(LinhaMes.SituacaoTxt), width: 165);
        Col(_gMeses, "Vendas ações", nameof(LinhaMes.VendasAcoes), "N2", 110);
        Col(_gMeses, "Isenção", nameof(LinhaMes.Isencao), width: 120);
        Col(_gMeses, "Ganho isento", nameof(LinhaMes.GanhoIsento), "N2", 105);
        Col(_gMeses, "Comum", nameof(LinhaMes.Comum), "N2", 100);
        Col(_gMeses, "Day trade", nameof(LinhaMes.DayTrade), "N2", 100);
        Col(_gMeses, "FII", nameof(LinhaMes.Fii), "N2", 95);
        Col(_gMeses, "Imposto", nameof(LinhaMes.ImpostoDevido), "N2", 95);
        Col(_gMeses, "IRRF usado", nameof(LinhaMes.IrrfCompensado), "N2", 95);
        Col(_gMeses, "DARF", nameof(LinhaMes.Darf), "N2", 95);
        Col(_gMeses, "Vencimento", nameof(LinhaMes.Vencimento), width: 0);
        ColorirSinal(_gMeses, nameof(LinhaMes.Comum), nameof(LinhaMes.DayTrade), nameof(LinhaMes.Fii));
        _gMeses.CellFormatting += (_, e) =>
        {
            // Skips header cells (RowIndex -1) and any row that is not bound to a LinhaMes.
            if (e.RowIndex < 0 || e.CellStyle is null || _gMeses.Rows[e.RowIndex].DataBoundItem is not LinhaMes l) return;
            // Colour follows the prefix of the status text built by Situacao: "Vencido" is red,
            // "Pago em …" is green, "Em aberto" is orange, and the no-DARF texts use Sub.
            if (_gMeses.Columns[e.ColumnIndex].DataPropertyName == nameof(LinhaMes.SituacaoTxt))
                e.CellStyle.ForeColor = l.Situacao.StartsWith("Vencido") ? Vermelho : l.Situacao.StartsWith("Pago") ? Verde : l.Situacao.StartsWith("Em aberto") ? Laranja : Sub;
            // Bolds only DARF amounts above zero.
            if (_gMeses.Columns[e.ColumnIndex].DataPropertyName == nameof(LinhaMes.Darf) && l.Darf > 0) e.CellStyle.Font = Negrito;
        };
        // Every move of the current row refills the realizations tab for that month.
        _gMeses.SelectionChanged += (_, _) => MostrarRealizacoes();

        var menu = MenuContexto.ParaGrade(_gMeses);
        var miDarf = menu.Item("Gerar DARF (PDF)", "\uE9F9", () => GerarDarf(null), true);
        var miSicalc = menu.Item("Emitir no Sicalc", "\uE8A7", Sicalc);
        var miPagar = menu.Item("Registrar pagamento", "\uE823", RegistrarPagamento);
        var miAtraso = menu.Item("DARF em atraso...", "\uE9F9", Atraso);
        menu.Separador();
        menu.Item("Agenda de DARF", "\uE9F9", () => { using var f = new AgendaDarfDialog(_s); f.ShowDialog(this); });
        menu.Item("Relatório do ano (PDF)", "\uE749", Relatorio);
        // DARF items are enabled only when the selected month has ValorDarf above zero; the agenda
        // and report items stay enabled. The toolbar buttons and Ctrl+D are not gated, so each
        // handler repeats this check itself.
        menu.Opening += (_, _) =>
        {
            var sel = MesSelecionado();
            bool darf = sel is not null && sel.ValorDarf > 0;
            miDarf.Enabled = miSicalc.Enabled = miPagar.Enabled = miAtraso.Enabled = darf;
        };

        Col(_gReal, "Data", nameof(Realizacao.Data), "dd/MM/yyyy", width: 95);
        Col(_gReal, "Ticker", nameof(Realizacao.Ticker), width: 95);
        // Plain string names because these columns bind to properties of the anonymous objects
        // built in MostrarRealizacoes.
        Col(_gReal, "Tipo", "TipoNome", width: 110);
        Col(_gReal, "Modalidade", "ModalidadeNome", width: 100);
        Col(_gReal, "Origem", "OrigemNome", width: 150);
        Col(_gReal, "Qtd", nameof(Realizacao.Quantidade), "N0", 75);
        Col(_gReal, "Venda (bruto)", nameof(Realizacao.ValorAlienacao), "N2", 110);
        Col(_gReal, "Venda líquida", nameof(Realizacao.ValorLiquidoVenda), "N2", 110);
        Col(_gReal, "Custo", nameof(Realizacao.CustoAquisicao), "N2", 110);
        Col(_gReal, "Resultado", nameof(Realizacao.Ganho), "N2", 100);
        Col(_gReal, "Corretora", nameof(Realizacao.Corretora), width: 0);
        ColorirSinal(_gReal, nameof(Realizacao.Ganho));

        var abas = new TabControl { Dock = DockStyle.Fill, Font = Base, Padding = new System.Drawing.Point(14, 6) };
        abas.TabPages.Add(Aba("Operações realizadas no mês", _gReal));
        abas.TabPages.Add(Aba("Ficha Renda Variável (como no programa da Receita)", _gFicha));
        abas.TabPages.Add(Aba("Ficha FII / Fiagro", _gFii));

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = Fundo,
        };
        split.Panel1.Controls.Add(Cartao_(_gMeses, new Padding(4)));
        split.Panel2.Padding = new Padding(0, 10, 0, 0);
        split.Panel2.Controls.Add(abas);

        // Distância inicial do divisor: valor só válido com a tela já dimensionada.
        HandleCreated += (_, _) =>
        {
            // BeginInvoke defers the assignment until the control has a real size. Math.Max keeps
            // at least 200: a split 600 high gives 600/2-20 = 280, and one 300 high gives 200.
            // SplitterDistance throws when the value is outside the allowed range, so the catch
            // leaves the default position.
            BeginInvoke(() =>
            {
                try { split.SplitterDistance = Math.Max(200, split.Height / 2 - 20); }
                catch { /* janela menor que o mínimo do splitter */ }
            });
        };

        var aopanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, BackColor = Fundo };
        aopanel.Controls.Add(new Label { Text = "Ano:", AutoSize = true, Margin = new Padding(0, 10, 6, 0) });
        aopanel.Controls.Add(_ano);

        Controls.Add(split);
        Controls.Add(_resumo);
        Controls.Add(aopanel);
        Controls.Add(Cabecalho("Imposto de renda", "Apuração mensal: isenção de R$ 20 mil, compensação de prejuízo, IRRF e DARF 6015 (vence no último dia útil do mês seguinte).",
            new Control[] { acoes[4], acoes[3], acoes[2], acoes[1], acoes[0] }));

        KeyDown += (_, e) =>
        {
            // Handled stops the key from being processed further after the DARF is generated.
            if (e.Control && e.KeyCode == Keys.D) { e.Handled = true; GerarDarf(null); }
        };
    }

    private static TabPage Aba(string titulo, Control c)
    {
        // Docks the given control to fill the new tab.
        var tab = new TabPage(titulo) { BackColor = Color.White, Padding = new Padding(4) };
        c.Dock = DockStyle.Fill;
        tab.Controls.Add(c);
        return tab;
    }

    public void Atualizar()
    {
        // Paid records are reloaded first, so the status column built in Preencher reflects
        // payments saved since the last load.
        _pagos = _s.Carteira.DarfsPagos();
        // Only years with at least one relevant month are offered, newest first.
        var anos = _s.Meses.Where(Relevante).Select(m => m.Ano).Distinct().OrderByDescending(a => a).ToList();
        var atual = _ano.SelectedItem as int?;
        _ano.Items.Clear();
        foreach (var x in anos) _ano.Items.Add(x);
        // With no years the month grid is unbound, and the method returns before Preencher, so the
        // other grids keep their old content.
        if (anos.Count == 0) { _gMeses.DataSource = null; _resumo.Text = "Sem operações. Importe suas notas (F2)."; return; }
        // Keeps the previously chosen year when it is still listed; otherwise falls back to the
        // newest year.
        _ano.SelectedItem = atual is int a && anos.Contains(a) ? a : anos[0];
        Preencher();
    }

    /// <summary>
    /// Cache of paid DARF records, read by Situacao and RegistrarPagamento and replaced on each
    /// Atualizar.
    /// </summary>
    private List<DarfPago> _pagos = [];

    private void Preencher()
    {
        if (_ano.SelectedItem is not int ano) return;
        // All months of the year are kept for the sheets and totals; only the month grid is
        // filtered by Relevante.
        var meses = _s.Meses.Where(m => m.Ano == ano).ToList();
        var linhas = meses.Where(Relevante).Select(m => new LinhaMes(m, Situacao(m))).ToList();
        _gMeses.DataSource = linhas;
        // Cai direto no pendente: é daí que ninguém quer perder o olho.
        var foco = linhas.LastOrDefault(l => l.Darf > 0 && !l.Situacao.StartsWith("Pago")) ?? linhas.LastOrDefault();
        if (foco is not null) _gMeses.CurrentCell = _gMeses.Rows[linhas.IndexOf(foco)].Cells[0];
        _gFicha.DataSource = Ficha(meses);
        _gFii.DataSource = FichaFii(meses);
        Formatar(_gFicha);
        Formatar(_gFii);
        // The last month of the year supplies the loss balances still carried forward; the tax
        // figure adds common, day-trade and FII tax.
        var u = meses.LastOrDefault();
        _resumo.Text = u is null ? ""
            : $"{ano}: imposto devido {meses.Sum(m => m.TotalImpostoDevido + m.FiiImpostoDevido):C2} • " +
              $"DARFs {meses.Sum(m => m.ValorDarf):C2} • ganho isento {meses.Sum(m => m.GanhoIsentoAcoes):C2} • " +
              $"prejuízo a compensar: comum {u.Comum.PrejuizoACompensar:C2}, day trade {u.DayTrade.PrejuizoACompensar:C2}, FII {u.FiiPrejuizoACompensar:C2}";
    }

    /// <summary>
    /// A month counts when it had trading, a DARF, an amount carried to the next month, any nonzero
    /// result, or withheld tax.
    /// </summary>
    internal static bool Relevante(ApuracaoMes m) =>
        m.TemMovimento || m.ValorDarf > 0 || m.AcumuladoParaProximoMes > 0 ||
        m.Comum.ResultadoLiquido != 0 || m.DayTrade.ResultadoLiquido != 0 || m.FiiResultado != 0 ||
        m.Irrf11033Mes != 0 || m.IrrfDtMes != 0;

    /// <summary>
    /// Linha da grade mensal; as colunas ligam-se às propriedades pelo nome.
    /// </summary>
    private sealed record LinhaMes(ApuracaoMes M, string Situacao)
    {
        /// <summary>
        /// Month label with the day fixed at 1, formatted with pt-BR abbreviated month names.
        /// </summary>
        public string Mes => new DateTime(M.Ano, M.Mes, 1).ToString("MMM/yyyy", Br);
        public decimal VendasAcoes => M.VendasAcoes;
        /// <summary>
        /// Blank when there were no stock sales; otherwise shows whether the month met the
        /// exemption.
        /// </summary>
        public string Isencao => M.VendasAcoes == 0 ? "" : M.Isento ? "Isento" : "Acima de 20 mil";
        public decimal GanhoIsento => M.GanhoIsentoAcoes;
        public decimal Comum => M.Comum.ResultadoLiquido;
        public decimal DayTrade => M.DayTrade.ResultadoLiquido;
        public decimal Fii => M.FiiResultado;
        public decimal ImpostoDevido => M.TotalImpostoDevido + M.FiiImpostoDevido;
        /// <summary>
        /// Derived as total tax due minus the month's tax: with 150.00 due and ImpostoDoMes of
        /// 120.00, the column shows 30.00 of withheld tax used.
        /// </summary>
        public decimal IrrfCompensado => ImpostoDevido - M.ImpostoDoMes;
        public decimal Darf => M.ValorDarf;
        /// <summary>
        /// Due date appears only for months that have a DARF.
        /// </summary>
        public string Vencimento => M.ValorDarf > 0 ? M.VencimentoDarf.ToString("dd/MM/yyyy") : "";
        public string SituacaoTxt => Situacao;
    }

    /// <summary>
    /// Decides in this order: with no DARF, carried-forward or nothing to pay; a paid record for
    /// the same competence wins even when the month is overdue; otherwise today is compared with
    /// the due date. The comparison is strictly greater, so on the due date itself the month still
    /// shows "Em aberto" and turns overdue the next day.
    /// </summary>
    private string Situacao(ApuracaoMes m)
    {
        if (m.ValorDarf <= 0) return m.AcumuladoParaProximoMes > 0 ? "< R$ 10: soma no próximo" : "Nada a pagar";
        // First record with the same competence is used; any others with that competence are
        // ignored.
        var pago = _pagos.FirstOrDefault(x => x.Competencia == m.Competencia);
        if (pago is not null) return $"Pago em {pago.DataPagamento:dd/MM/yyyy}";
        return DateTime.Today > m.VencimentoDarf ? "Vencido (multa/juros)" : "Em aberto";
    }

    private void MostrarRealizacoes()
    {
        // With no current month row the realizations grid is cleared.
        if (_gMeses.CurrentRow?.DataBoundItem is not LinhaMes l) { _gReal.DataSource = null; return; }
        // Keeps the engine's realizations that fall in the selected year and month, sorted by date
        // then ticker. Each one is projected to an anonymous object whose property names match the
        // columns set up in the constructor.
        _gReal.DataSource = _s.Motor.Realizacoes
            .Where(r => r.Data.Year == l.M.Ano && r.Data.Month == l.M.Mes)
            .OrderBy(r => r.Data).ThenBy(r => r.Ticker)
            .Select(r => new
            {
                r.Data,
                r.Ticker,
                TipoNome = r.Tipo.Nome(),
                ModalidadeNome = r.Modalidade switch { Modalidade.DayTrade => "Day trade", Modalidade.Fii => "FII", _ => "Comum" },
                // A origem explica o resultado.
                OrigemNome = r.Origem switch
                {
                    OrigemResultado.Cobertura => "Recompra (descoberto)",
                    OrigemResultado.DayTrade => "Day trade",
                    OrigemResultado.OpcaoVencida => "Opção virou pó",
                    _ => r.VendaPorExercicio ? "Venda por exercício" : "Venda",
                },
                r.Quantidade,
                r.ValorAlienacao,
                r.ValorLiquidoVenda,
                r.CustoAquisicao,
                r.Ganho,
                r.Corretora,
            }).ToList();
    }

    /// <summary>
    /// Builds a table with a "Linha" label column and twelve decimal columns named after the
    /// uppercase pt-BR month abbreviations, with one row per label and selector pair.
    /// </summary>
    private static DataTable Pivot(List<ApuracaoMes> meses, params (string Linha, Func<ApuracaoMes, decimal?> Valor)[] linhas)
    {
        var t = new DataTable();
        t.Columns.Add("Linha", typeof(string));
        for (int i = 1; i <= 12; i++) t.Columns.Add(Br.DateTimeFormat.GetAbbreviatedMonthName(i).ToUpper(), typeof(decimal));
        foreach (var (nome, f) in linhas)
        {
            var r = t.NewRow();
            r[0] = nome;
            for (int i = 1; i <= 12; i++)
            {
                // Looks up the month by its number and takes the first match, so the list is
                // expected to hold a single year.
                var m = meses.FirstOrDefault(x => x.Mes == i);
                // The cast to object? lets a null selector result fall through to DBNull. A
                // missing month or a null value therefore leaves a blank cell instead of zero.
                r[i] = m is null ? DBNull.Value : (object?)f(m) ?? DBNull.Value;
            }
            t.Rows.Add(r);
        }
        return t;
    }

    /// <summary>
    /// Rows appear in the order listed, with common-market lines first, then day-trade lines,
    /// consolidation, withheld tax and the amount to pay.
    /// </summary>
    private static DataTable Ficha(List<ApuracaoMes> m) => Pivot(m,
        ("COMUM — Mercado à vista: ações", x => x.Comum.VistaAcoes),
        ("COMUM — Mercado à vista: ouro", x => x.Comum.VistaOuro),
        ("COMUM — Mercado opções", x => x.Comum.Opcoes),
        ("COMUM — RESULTADO LÍQUIDO DO MÊS", x => x.Comum.ResultadoLiquido),
        ("COMUM — Resultado negativo até o mês anterior", x => x.Comum.PrejuizoAnterior),
        ("COMUM — BASE DE CÁLCULO DO IMPOSTO", x => x.Comum.BaseCalculo),
        ("COMUM — Prejuízo a compensar", x => x.Comum.PrejuizoACompensar),
        ("COMUM — IMPOSTO DEVIDO (15%)", x => x.Comum.ImpostoDevido),
        ("DAY TRADE — Mercado à vista: ações", x => x.DayTrade.VistaAcoes),
        ("DAY TRADE — Mercado opções", x => x.DayTrade.Opcoes),
        ("DAY TRADE — RESULTADO LÍQUIDO DO MÊS", x => x.DayTrade.ResultadoLiquido),
        ("DAY TRADE — Resultado negativo até o mês anterior", x => x.DayTrade.PrejuizoAnterior),
        ("DAY TRADE — BASE DE CÁLCULO DO IMPOSTO", x => x.DayTrade.BaseCalculo),
        ("DAY TRADE — Prejuízo a compensar", x => x.DayTrade.PrejuizoACompensar),
        ("DAY TRADE — IMPOSTO DEVIDO (20%)", x => x.DayTrade.ImpostoDevido),
        ("CONSOLIDAÇÃO — Total do imposto devido", x => x.TotalImpostoDevido),
        ("IR fonte de day trade no mês", x => x.IrrfDtMes),
        ("IR fonte de day trade nos meses anteriores", x => x.IrrfDtMesesAnteriores),
        ("IR fonte de day trade a compensar", x => x.IrrfDtACompensar),
        ("IR fonte (Lei 11.033/2004) no mês", x => x.Irrf11033Mes),
        ("IR fonte (Lei 11.033/2004) meses anteriores", x => x.Irrf11033MesesAnteriores),
        ("IR fonte (Lei 11.033/2004) a compensar", x => x.Irrf11033ACompensar),
        ("IMPOSTO A PAGAR", x => x.ImpostoAPagarRv));

    /// <summary>
    /// FII labels are in sentence case, so among the bolding rules in Formatar only the "Imposto a
    /// pagar" prefix matches here.
    /// </summary>
    private static DataTable FichaFii(List<ApuracaoMes> m) => Pivot(m,
        ("Resultado líquido do mês", x => x.FiiResultado),
        ("Resultado negativo até o mês anterior", x => x.FiiPrejuizoAnterior),
        ("Base de cálculo do imposto", x => x.FiiBaseCalculo),
        ("Prejuízo a compensar", x => x.FiiPrejuizoACompensar),
        ("Imposto devido (20%)", x => x.FiiImpostoDevido),
        ("IR fonte no mês", x => x.FiiIrrfMes),
        ("IR fonte meses anteriores", x => x.FiiIrrfMesesAnteriores),
        ("IR fonte a compensar", x => x.FiiIrrfACompensar),
        ("Imposto a pagar", x => x.FiiImpostoAPagar));

    /// <summary>
    /// Freezes the wide label column. Value columns get N2 and right alignment, fill the width, and
    /// cannot be sorted, so the sheet's row order stays fixed.
    /// </summary>
    private static void Formatar(DataGridView g)
    {
        g.AutoGenerateColumns = true;
        foreach (DataGridViewColumn c in g.Columns)
        {
            if (c.Index == 0) { c.Width = 330; c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None; c.Frozen = true; }
            else
            {
                c.DefaultCellStyle.Format = "N2";
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                c.MinimumWidth = 80;
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }
        foreach (DataGridViewRow row in g.Rows)
        {
            // Rows with no string in their first cell are skipped.
            var label = row.Cells[0].Value as string;
            if (label is null) continue;
            // Case-sensitive text matches decide which rows are bold.
            if (label.Contains("IMPOSTO") || label.Contains("RESULTADO LÍQUIDO") || label.StartsWith("Imposto a pagar"))
                row.DefaultCellStyle.Font = Negrito;
        }
    }

    /// <summary>
    /// Null when there is no current row or the row is not bound to a LinhaMes.
    /// </summary>
    private ApuracaoMes? MesSelecionado() => (_gMeses.CurrentRow?.DataBoundItem as LinhaMes)?.M;

    /// <summary>
    /// Built fresh on each use from the portfolio's name and CPF.
    /// </summary>
    private Contribuinte Contrib => new(_s.Carteira.Nome, _s.Carteira.Cpf);

    private void Sicalc()
    {
        var m = MesSelecionado();
        if (m is null || m.ValorDarf <= 0) { UiTheme.Info(this, "Selecione um mês com DARF a pagar."); return; }
        // Fills the dialog with revenue code 6015 and the month's period, principal and due date;
        // using disposes it after it closes.
        using var f = CriarDialogoSicalc("6015", m.Mes, m.Ano, m.ValorDarf, m.VencimentoDarf);
        f.ShowDialog(this);
    }

    /// <summary>
    /// Diálogo de apoio para emitir o DARF com <b>código de barras / Pix</b> no Sicalc Web da
    /// Receita, que calcula sozinho multa, juros e valor final.
    /// </summary>
    public static Form CriarDialogoSicalc(string codigo, int mes, int ano, decimal principal, DateTime vencimento)
    {
        // The caller owns the returned form and must dispose it.
        var f = new Form { Text = "Emitir DARF no Sicalc (código de barras)", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
        UiTheme.Preparar(f, true);
        f.Padding = new Padding(22, 18, 22, 16);

        var intro = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 70,
            ForeColor = Sub,
            Font = Base,
            Text = "O Sicalc Web da Receita (não precisa de login) calcula multa e juros pela data do pagamento e emite o DARF já com código de barras / Pix.\nLance estes valores:",
        };

        // Three columns (label, value, copy button) fill row by row, so each row must add exactly
        // three controls to stay aligned.
        var grade = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            BackColor = Fundo,
            Padding = new Padding(0, 6, 0, 6),
        };
        grade.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        grade.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        grade.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));

        // Adds one label, one bold value and a button that copies that same value.
        void Linha(string rotulo, string valor)
        {
            grade.Controls.Add(new Label { Text = rotulo, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Texto, Margin = new Padding(0, 9, 8, 6) });
            var v = new Label { Text = valor, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Texto, Font = Negrito, Margin = new Padding(0, 9, 8, 6) };
            grade.Controls.Add(v);
            var copiar = Botao("Copiar");
            copiar.Height = 30;
            copiar.Width = 84;
            copiar.Margin = new Padding(0, 4, 0, 4);
            copiar.Click += (_, _) =>
            {
                try
                {
                    // Clipboard access can throw when another process holds the clipboard; the
                    // catch leaves the button text unchanged.
                    Clipboard.SetText(valor);
                    copiar.Text = "Copiado";
                }
                catch { /* sem acesso à área de transferência */ }
            };
            grade.Controls.Add(copiar);
        }
        Linha("Código da receita", codigo);
        Linha("Período de apuração (mês)", $"{mes:00}/{ano}");
        Linha("Valor do principal", principal.ToString("N2", new System.Globalization.CultureInfo("pt-BR")));
        // The due-date row has no copy button, so an empty label fills its third cell.
        grade.Controls.Add(new Label { Text = "Vencimento (original)", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Sub, Margin = new Padding(0, 9, 8, 6) });
        grade.Controls.Add(new Label { Text = vencimento.ToString("dd/MM/yyyy"), AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Sub, Margin = new Padding(0, 9, 8, 6) });
        grade.Controls.Add(new Label { AutoSize = true });

        var aviso = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 90,
            ForeColor = Sub,
            Font = Rotulo,
            Text = "No Sicalc informe apenas o principal — ele acrescenta multa e juros sozinho. Não digite multa/juros à mão.\nUse \"Geração e impressão do DARF → preenchimento rápido\", escolha Pessoa Física, marque a linha e clique em Emitir DARF.",
        };

        var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(0, 12, 0, 0), BackColor = Fundo };
        var abrir = Botao("Abrir Sicalc", true);
        var fechar = Botao("Fechar");
        abrir.Click += (_, _) =>
        {
            // UseShellExecute makes the shell open the address in the default browser; any failure
            // is reported in the dialog.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SicalcUrl) { UseShellExecute = true }); }
            catch (Exception ex) { UiTheme.Erro(f, "Não consegui abrir o navegador:\n" + ex.Message); }
        };
        fechar.Click += (_, _) => f.Close();
        // Esc closes the dialog through the Close button.
        f.CancelButton = fechar;
        btns.Controls.Add(abrir);
        btns.Controls.Add(fechar);

        // Docked controls added later take the outer positions, so intro ends up on top, then the
        // grid, then the notice, with the buttons at the bottom.
        f.Controls.Add(aviso);
        f.Controls.Add(grade);
        f.Controls.Add(intro);
        f.Controls.Add(btns);
        // 450 is the sum of the column widths 190+170+90; the height stacks the three blocks, 54
        // for the button row, and the padding.
        f.ClientSize = new System.Drawing.Size(450 + f.Padding.Horizontal, intro.Height + grade.PreferredSize.Height + aviso.Height + 54 + f.Padding.Vertical);
        return f;
    }

    /// <summary>
    /// When acresc is null the DARF carries the principal only; Atraso passes the computed
    /// surcharges and the chosen payment date.
    /// </summary>
    private void GerarDarf(WelraFen.Core.Calculo.Acrescimos.Resultado? acresc, DateTime? pagamento = null)
    {
        var m = MesSelecionado();
        if (m is null || m.ValorDarf <= 0) { UiTheme.Info(this, "Selecione um mês com DARF a pagar."); return; }
        // The file name suggests the competence and the portfolio name after Seguro strips invalid
        // characters.
        using var d = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = $"DARF_6015_{m.Competencia}_{Seguro(_s.Carteira.Nome)}.pdf" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        Pdfs.Darf(d.FileName, Contrib, m, acresc, pagamento);
        Abrir(d.FileName);
    }

    /// <summary>
    /// Registra o pagamento do DARF do mês selecionado; o relatório anual usa esses registros.
    /// </summary>
    private void RegistrarPagamento()
    {
        var m = MesSelecionado();
        if (m is null || m.ValorDarf <= 0) { UiTheme.Info(this, "Selecione um mês com DARF."); return; }
        // Reuses this competence's existing record for editing; otherwise starts a new one dated
        // today with the DARF value as principal.
        var p = _pagos.FirstOrDefault(x => x.Competencia == m.Competencia) ??
                new DarfPago { Competencia = m.Competencia, DataPagamento = DateTime.Today, ValorPrincipal = m.ValorDarf };
        using var f = new FormularioDialog("Pagamento do DARF " + m.Competencia,
                "Registre o que foi pago — serve para controle e para a declaração.")
            .Data("Data do pagamento", () => p.DataPagamento, v => p.DataPagamento = v!.Value)
            .Decimal("Principal", () => p.ValorPrincipal, v => p.ValorPrincipal = v ?? 0)
            .Decimal("Multa", () => p.Multa, v => p.Multa = v ?? 0)
            .Decimal("Juros", () => p.Juros, v => p.Juros = v ?? 0);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // Saves, then Atualizar reloads _pagos so the month's status changes to "Pago em …".
        _s.Carteira.SalvarDarfPago(p);
        Atualizar();
    }

    private async void Atraso()
    {
        var m = MesSelecionado();
        if (m is null || m.ValorDarf <= 0) { UiTheme.Info(this, "Selecione um mês com DARF."); return; }
        // Defaults to today; a cleared date leaves null, which aborts below.
        DateTime? pag = DateTime.Today;
        using var f = new FormularioDialog("DARF em atraso",
                $"Vencimento: {m.VencimentoDarf:dd/MM/yyyy}. Multa 0,33%/dia (máx. 20%) + juros Selic acumulada + 1%.")
            .Data("Data em que vai pagar", () => pag, v => pag = v);
        if (f.ShowDialog(this) != DialogResult.OK || pag is null) return;
        try
        {
            Cursor = Cursors.WaitCursor;
            // Awaits the monthly Selic rates, using the cache file path, so the screen stays
            // responsive while they load.
            var selic = await WelraFen.Core.Calculo.Acrescimos.SelicMensalAsync(Caminhos.SelicCache);
            var r = WelraFen.Core.Calculo.Acrescimos.Calcular(m.ValorDarf, m.VencimentoDarf, pag.Value, selic);
            // Cursor is restored before any message box, and in the catch when the download or
            // calculation fails.
            Cursor = Cursors.Default;
            // Zero days late means no surcharges, so the method stops here.
            if (r.DiasAtraso == 0) { UiTheme.Info(this, "Dentro do prazo — sem acréscimos."); return; }
            // Only after confirmation is the DARF generated with the surcharge result and the
            // payment date.
            if (UiTheme.Confirmar(this,
                    $"Principal: {r.Principal:C2}\nMulta ({r.PercentualMulta:N2}%): {r.Multa:C2}\nJuros ({r.PercentualJuros:N2}%): {r.Juros:C2}\nTotal: {r.Total:C2}\n\nGerar o DARF com esses valores?"))
                GerarDarf(r, pag);
        }
        catch (Exception ex) { Cursor = Cursors.Default; UiTheme.Erro(this, ex.Message); }
    }

    private void Relatorio()
    {
        if (_ano.SelectedItem is not int ano) return;
        // Builds the annual declaration from the engine, months, assets, dividends and paid DARFs
        // read fresh from the portfolio, plus a comma-separated list of the distinct brokers found
        // in the notes.
        var dec = DeclaracaoAnual.Montar(ano, _s.Motor, _s.Meses, _s.Carteira.Ativos(), _s.Carteira.Proventos(), _s.Carteira.DarfsPagos(),
            string.Join(", ", _s.Carteira.Notas(false).Select(n => n.Corretora).Distinct()));
        using var d = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = $"IRPF_{ano}_{Seguro(_s.Carteira.Nome)}.pdf" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        Pdfs.RelatorioAnual(d.FileName, Contrib, dec);
        Abrir(d.FileName);
    }

    /// <summary>
    /// Splitting on invalid file-name characters and rejoining drops them, then spaces become
    /// underscores; for example, "Conta A/B 1" becomes "Conta_AB_1".
    /// </summary>
    internal static string Seguro(string s) => string.Concat(s.Split(System.IO.Path.GetInvalidFileNameChars())).Replace(' ', '_');

    /// <summary>
    /// Opens the file with its associated program and silently ignores any failure.
    /// </summary>
    internal static void Abrir(string arq) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(arq) { UseShellExecute = true }); } catch { } }
}
