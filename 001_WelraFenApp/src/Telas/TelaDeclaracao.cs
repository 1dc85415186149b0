/*
 * Shows, for one chosen calendar year, what DeclaracaoAnual.Montar assembles: assets, debts,
 * exempt and exclusively taxed income lines, and the year-end loss, withholding and DARF totals.
 * Atualizar fills the year combo from the session's months and the dividend payment years, then
 * calls Montar, which rebuilds the declaration and rebinds the three grids and the text box.
 * Changing the combo also runs Montar. The last declaration built is kept in _dec, and Pdf reads
 * it to write the report. Ajustes saves contributor settings, invalidates the session and runs
 * Atualizar again so every tab reflects them.
 */
using WelraFen.App.Ui;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using WelraFen.Core.Relatorios;

namespace WelraFen.App.Telas;

/// <summary>
/// Roteiro da declaração anual: o que lançar no programa da Receita — Bens e Direitos, Dívidas e
/// Ônus Reais, rendimentos (isentos/exclusivos) e os saldos de prejuízo em 31/12.
/// É um roteiro, não a declaração pronta.
/// </summary>
public sealed class TelaDeclaracao : UserControl, ITela
{
    private readonly Sessao _s;
    private readonly ComboArredondado _ano = new() { Width = 120, Height = 36 };
    private readonly DataGridView _gBens = UiTheme.Grade();
    private readonly DataGridView _gDiv = UiTheme.Grade();
    private readonly DataGridView _gRend = UiTheme.Grade();
    /// <summary>
    /// Kept as a field so Montar can retitle this tab with the number of debts.
    /// </summary>
    private readonly TabPage _abaDiv;
    private readonly TextBox _saldos = new()
    {
        Multiline = true,
        ReadOnly = true,
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        Font = new Font("Segoe UI", 10.5F),
        BackColor = Color.White,
        ScrollBars = ScrollBars.Vertical
    };

    /// <summary>
    /// Stays null until Montar runs with a selected year, so Pdf does nothing before that.
    /// </summary>
    private DeclaracaoAnual? _dec;

    public TelaDeclaracao(Sessao s)
    {
        _s = s;
        BackColor = UiTheme.Fundo;
        var btn = UiTheme.Botao("Gerar relatório (PDF)  (Ctrl+P)", primario: true);
        btn.Click += (_, _) => Pdf();
        var aj = UiTheme.Botao("Ajustes do contribuinte...");
        aj.Click += (_, _) => Ajustes();
        _ano.Combo.SelectedIndexChanged += (_, _) => Montar();

        UiTheme.Col(_gBens, "Grupo", nameof(BemDireito.Grupo), null, 60, false);
        UiTheme.Col(_gBens, "Cód.", nameof(BemDireito.Codigo), null, 55, false);
        UiTheme.Col(_gBens, "Ticker", nameof(BemDireito.Ticker), null, 85, false);
        UiTheme.Col(_gBens, "CNPJ", nameof(BemDireito.Cnpj), null, 140, false);
        UiTheme.Col(_gBens, "Discriminação", nameof(BemDireito.Discriminacao), null, 0, false);
        UiTheme.Col(_gBens, "31/12 ano anterior", nameof(BemDireito.SituacaoAnterior), "N2", 140, false);
        UiTheme.Col(_gBens, "31/12 do ano", nameof(BemDireito.SituacaoAtual), "N2", 130, false);
        _gBens.CellFormatting += (_, e) =>
        {
            // Colours only the Código cell, and only for rows whose BemDireito has CodigoConferir
            // set; RowIndex >= 0 skips the header row.
            if (e.RowIndex >= 0 && e.CellStyle is not null &&
                _gBens.Rows[e.RowIndex].DataBoundItem is BemDireito b && b.CodigoConferir &&
                _gBens.Columns[e.ColumnIndex].DataPropertyName == nameof(BemDireito.Codigo))
                e.CellStyle.BackColor = UiTheme.AmareloFundo;
        };

        // The debts grid binds the same BemDireito type as the assets grid but shows fewer
        // columns.
        UiTheme.Col(_gDiv, "Cód.", nameof(BemDireito.Codigo), null, 55, false);
        UiTheme.Col(_gDiv, "Ticker", nameof(BemDireito.Ticker), null, 95, false);
        UiTheme.Col(_gDiv, "Discriminação", nameof(BemDireito.Discriminacao), null, 0, false);
        UiTheme.Col(_gDiv, "31/12 ano anterior", nameof(BemDireito.SituacaoAnterior), "N2", 140, false);
        UiTheme.Col(_gDiv, "31/12 do ano", nameof(BemDireito.SituacaoAtual), "N2", 130, false);
        UiTheme.Col(_gRend, "Ficha", nameof(LinhaRendimento.Ficha), null, 160, false);
        UiTheme.Col(_gRend, "Código", nameof(LinhaRendimento.Codigo), null, 70, false);
        UiTheme.Col(_gRend, "Descrição", nameof(LinhaRendimento.Descricao), null, 0, false);
        UiTheme.Col(_gRend, "CNPJ fonte", nameof(LinhaRendimento.Detalhe), null, 150, false);
        UiTheme.Col(_gRend, "Valor", nameof(LinhaRendimento.Valor), "N2", 130, false);

        // Botão direito nas grades traz as ações da tela.
        foreach (DataGridView g in new[] { _gBens, _gDiv, _gRend })
        {
            // Each of the three grids gets the same two actions as the header buttons.
            var m = MenuContexto.ParaGrade(g);
            m.Item("Gerar relatório (PDF)", "\uE749", () => Pdf(), true);
            m.Item("Ajustes do contribuinte...", "\uE70F", () => Ajustes(), false);
        }

        var tabs = new TabControl { Dock = DockStyle.Fill, Font = UiTheme.Base, Padding = new Point(14, 6) };
        tabs.TabPages.Add(Aba("Bens e Direitos", _gBens));
        _abaDiv = Aba("Dívidas e Ônus Reais", _gDiv);
        tabs.TabPages.Add(_abaDiv);
        tabs.TabPages.Add(Aba("Rendimentos isentos / tributação exclusiva", _gRend));
        tabs.TabPages.Add(Aba("Prejuízos, IRRF e observações", _saldos));

        var topo = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Fundo };
        topo.Controls.Add(new Label { Text = "Ano-calendário:", AutoSize = true, Margin = new Padding(0, 10, 6, 0) });
        topo.Controls.Add(_ano);
        Controls.Add(tabs);
        Controls.Add(topo);
        Controls.Add(UiTheme.Cabecalho("Declaração anual",
            "O que lançar no programa da Receita: Bens e Direitos, Dívidas e Ônus, rendimentos isentos/exclusivos e a ficha Renda Variável (veja Imposto de renda → Ficha).",
            btn, aj));
        // Setting Handled stops the key from being processed further after the PDF is requested.
        KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.P) { e.Handled = true; Pdf(); } };
    }

    /// <summary>
    /// Docks the control to fill the page, so each grid or text box takes the whole tab.
    /// </summary>
    private static TabPage Aba(string t, Control c)
    {
        var p = new TabPage(t) { BackColor = Color.White, Padding = new Padding(6) };
        c.Dock = DockStyle.Fill;
        p.Controls.Add(c);
        return p;
    }

    public void Atualizar()
    {
        // Years come from both the monthly results and the dividend payment dates, newest first;
        // for example, months in 2023 and 2024 plus a dividend in 2022 give [2024, 2023, 2022].
        var anos = _s.Meses.Select(m => m.Ano).Concat(_s.Carteira.Proventos().Select(p => p.DataPagamento.Year))
            .Distinct().OrderByDescending(a => a).ToList();
        // The current choice is read before Clear so it can be restored if that year is still
        // listed.
        var atual = _ano.SelectedItem as int?;
        _ano.Items.Clear();
        foreach (var a in anos) _ano.Items.Add(a);
        // With no years the combo stays empty and Montar is not called, so the grids keep whatever
        // they showed before.
        if (anos.Count == 0) return;
        // Keeps the prior year if it is still present. Otherwise it takes the newest year before
        // the current one, falling back to the newest year. If today is in 2025, [2025, 2024]
        // selects 2024, while [2025] alone selects 2025.
        _ano.SelectedItem = atual is int a0 && anos.Contains(a0) ? a0 : (anos.FirstOrDefault(a => a < DateTime.Today.Year, anos[0]));
        Montar();
    }

    private void Montar()
    {
        if (_ano.SelectedItem is not int ano) return;
        var notas = _s.Carteira.Notas();
        // Distinct broker names from all notes are joined with commas and passed to Montar as one
        // string.
        var corrs = string.Join(", ", notas.Select(n => n.Corretora).Distinct());
        _dec = DeclaracaoAnual.Montar(ano, _s.Motor, _s.Meses, _s.Carteira.Ativos(), _s.Carteira.Proventos(),
            _s.Carteira.DarfsPagos(), corrs);
        _gBens.DataSource = _dec.Bens;
        _gDiv.DataSource = _dec.Dividas;
        _abaDiv.Text = _dec.Dividas.Count > 0 ? $"Dívidas e Ônus Reais ({_dec.Dividas.Count})" : "Dívidas e Ônus Reais";
        // Exempt lines come first, then exclusive ones, in a single list bound to the income grid.
        _gRend.DataSource = _dec.Isentos.Concat(_dec.Exclusivos).ToList();
        // The C2 format follows the current culture, so the currency symbol and separators depend
        // on the machine.
        _saldos.Text =
            $"Prejuízo a compensar em 31/12/{ano} (ficha Renda Variável, dezembro):\r\n" +
            $"   • Operações comuns: {_dec.PrejuizoComumFinal:C2}\r\n   • Day trade: {_dec.PrejuizoDayTradeFinal:C2}\r\n   • FII/Fiagro: {_dec.PrejuizoFiiFinal:C2}\r\n\r\n" +
            $"IRRF não compensado no ano (Imposto pago/retido): {_dec.IrrfNaoCompensado:C2}\r\n" +
            $"DARFs pagos registrados: {_dec.ImpostoPagoNoAno:C2}\r\n\r\n" +
            (_dec.Observacoes.Count > 0 ? "Observações:\r\n" + string.Join("\r\n", _dec.Observacoes.Select(o => "   • " + o)) : "");
    }

    private void Pdf()
    {
        if (_dec == null) return;
        // The suggested file name is IRPF_, then the year, then the portfolio name passed through
        // TelaImposto.Seguro.
        using var dlg = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = $"IRPF_{_dec.Ano}_{TelaImposto.Seguro(_s.Carteira.Nome)}.pdf" };
        // Cancelling the dialog leaves no file written and nothing opened.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Pdfs.RelatorioAnual(dlg.FileName, new Contribuinte(_s.Carteira.Nome, _s.Carteira.Cpf), _dec);
        TelaImposto.Abrir(dlg.FileName);
    }

    private void Ajustes()
    {
        var cfg = _s.Carteira.ConfigApuracao();
        // Sorted so the field shows a stable order each time the dialog opens.
        var pme = string.Join(", ", cfg.AcoesIsentasPme.OrderBy(x => x));
        var feriados = string.Join(", ", cfg.FeriadosMunicipais.OrderBy(x => x).Select(d => d.ToString("yyyy-MM-dd")));
        // Nullable so the optional date field can be left empty.
        DateTime? limite = cfg.PmeLimiteVenda;
        using var dlg = new FormularioDialog("Ajustes do contribuinte",
                "Opções usadas na apuração. Preencha só se for o seu caso — em branco, não mudam nada.")
            .Texto("Ações de PME isentas", () => pme, v => pme = v,
                dica: "Tickers separados por vírgula (ex.: AGRO3, CRDE3). Ganho isento na venda — Lei 13.043/2014.")
            .Data("Isenção PME válida até", () => limite, v => limite = v,
                dica: "A lei vigeu até 31/12/2023. Vendas após essa data voltam a ser tributadas.", opcional: true)
            .Texto("Feriados municipais", () => feriados, v => feriados = v,
                dica: "Datas aaaa-mm-dd separadas por vírgula. Adiam o vencimento do DARF se caírem no último dia útil.");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Accepts commas, semicolons, spaces or tabs between tickers and drops empty pieces;
        // "AGRO3, CRDE3" gives ["AGRO3", "CRDE3"].
        var tickers = pme.Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // A blank date falls back to 31/12/2023.
        _s.Carteira.SalvarAcoesIsentasPme(tickers, limite ?? new DateTime(2023, 12, 31));
        // Each piece is parsed with the invariant culture and kept without its time part. Pieces
        // that fail to parse are dropped without notice, so "2024-01-25, xx" saves one date.
        var feriadosVar = feriados.Split([',', ';', ' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? (DateTime?)d.Date : null)
            .Where(d => d.HasValue).Select(d => d!.Value);
        _s.Carteira.SalvarFeriadosMunicipais(feriadosVar);
        // The session is invalidated before Atualizar rebuilds the year list and the declaration
        // with the saved settings.
        _s.Invalidar();
        Atualizar();
        UiTheme.Info(this, "Ajustes salvos. A apuração foi recalculada.");
    }
}
