/*
 * Lists every month with DARF tax due, newest first, using the items from AgendaDarf.Pendencias
 * for the session's months, the wallet's paid DARFs and today's date, each paired with its
 * ApuracaoMes. The Situação cell is coloured per row. A context menu and the footer buttons act on
 * the selected row: write the DARF PDF, open the Sicalc dialog, or record a payment. Recording a
 * payment saves it to the wallet, invalidates the session and reloads the grid, so the new status
 * shows at once.
 */
using WelraFen.App.Ui;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using WelraFen.Core.Relatorios;
using static WelraFen.Core.Calculo.AgendaDarf;

namespace WelraFen.App.Telas;

/// <summary>
/// Agenda de DARF: todo mês apurado com imposto a recolher, pago ou não, com o prazo (que desce
/// a vermelho ao vencer).
/// </summary>
public sealed class AgendaDarfDialog : Form
{
    private readonly Sessao _s;
    private readonly DataGridView _g = UiTheme.Grade(selecaoContinua: false);

    public AgendaDarfDialog(Sessao s)
    {
        _s = s;
        Text = "Agenda de DARF";
        UiTheme.Preparar(this, dialogo: true);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(620, 440);
        ClientSize = new Size(720, 480);
        Padding = new Padding(22, 16, 22, 16);

        UiTheme.Col(_g, "Competência", nameof(Linha.Competencia), width: 110);
        UiTheme.Col(_g, "Valor (R$)", nameof(Linha.Valor), "N2", width: 110);
        UiTheme.Col(_g, "Vencimento", nameof(Linha.Vencimento), width: 110);
        UiTheme.Col(_g, "Prazo", nameof(Linha.Prazo), width: 160);
        UiTheme.Col(_g, "Situação", nameof(Linha.Situacao), width: 110);
        _g.CellFormatting += (_, e) =>
        {
            // Header cells arrive with RowIndex -1, and rows not bound to a Linha have nothing to
            // colour, so both are skipped.
            if (e.RowIndex < 0 || e.CellStyle == null || _g.Rows[e.RowIndex].DataBoundItem is not Linha l)
                return;
            if (_g.Columns[e.ColumnIndex].DataPropertyName == nameof(Linha.Situacao))
                e.CellStyle.ForeColor = l.P.Situacao switch
                {
                    SituacaoDarf.Vencido => UiTheme.Vermelho,
                    SituacaoDarf.Pago => UiTheme.Verde,
                    _ => UiTheme.Laranja
                };
        };

        var menu = MenuContexto.ParaGrade(_g);
        var miDarf = menu.Item("Gerar DARF (PDF)", "\uE9F9", GerarDarf);
        var miSicalc = menu.Item("Emitir no Sicalc", "\uE8A7", Sicalc, negrito: false);
        var miPagar = menu.Item("Registrar pagamento", "\uE823", RegistrarPagamento, negrito: false);
        menu.Opening += (_, _) =>
        {
            // PDF and Sicalc need a selected row that is not paid, while payment stays enabled for
            // paid rows so an existing record can be edited.
            miDarf.Enabled = miSicalc.Enabled = Sel?.P is { Situacao: not SituacaoDarf.Pago };
            miPagar.Enabled = Sel != null;
        };

        var rodape = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(0, 10, 0, 0),
            BackColor = UiTheme.Fundo
        };
        var bFechar = UiTheme.Botao("Fechar");
        var bDarf = UiTheme.Botao("Gerar DARF", primario: true);
        var bPagar = UiTheme.Botao("Registrar pagamento");
        bFechar.Click += (_, _) => Close();
        bDarf.Click += (_, _) => GerarDarf();
        bPagar.Click += (_, _) => RegistrarPagamento();
        CancelButton = bFechar;
        // With RightToLeft flow the first button added sits rightmost, so the footer reads Gerar
        // DARF, Registrar pagamento, Fechar from left to right.
        rodape.Controls.Add(bFechar);
        rodape.Controls.Add(bPagar);
        rodape.Controls.Add(bDarf);

        Controls.Add(UiTheme.Cartao_(_g, new Padding(4)));
        Controls.Add(rodape);
        Controls.Add(UiTheme.Cabecalho("Agenda de DARF",
            "DARF 6015 vence no último dia útil do mês seguinte à apuração. Vermelho = vencido " +
            "(multa/juros); laranja = a vencer; verde = pago."));

        // The grid is filled on Load, not in the constructor.
        Load += (_, _) => Carregar();
    }

    private Linha? Sel => _g.CurrentRow?.DataBoundItem as Linha;

    private void Carregar()
    {
        // Items whose competence has no matching month are dropped further down, because each
        // Linha needs the ApuracaoMes for the PDF and Sicalc data. ToDictionary throws if two
        // months share a Competencia.
        var pendencias = AgendaDarf.Pendencias(_s.Meses, _s.Carteira.DarfsPagos(), DateTime.Today);
        var meses = _s.Meses.ToDictionary(m => m.Competencia);
        _g.DataSource = pendencias
            .Where(p => meses.ContainsKey(p.Competencia))
            .OrderByDescending(p => (p.Ano, p.Mes))
            .Select(p => new Linha(p, meses[p.Competencia]))
            .ToList();
        // An empty list is replaced by null.
        if (_g.Rows.Count == 0) _g.DataSource = null;
    }

    private Contribuinte Contrib => new(_s.Carteira.Nome, _s.Carteira.Cpf);

    /// <summary>Gera o DARF em PDF.</summary>
    private void GerarDarf()
    {
        if (Sel is not { } l) { UiTheme.Info(this, "Selecione um DARF."); return; }
        using var sfd = new SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = $"DARF_6015_{l.M.Competencia}_{TelaImposto.Seguro(_s.Carteira.Nome)}.pdf"
        };
        // Cancelling the save dialog writes nothing.
        if (sfd.ShowDialog(this) != DialogResult.OK) return;

        Pdfs.Darf(sfd.FileName, Contrib, l.M);
        TelaImposto.Abrir(sfd.FileName);
    }

    private void Sicalc()
    {
        if (Sel is not { } l) return;
        using var dlg = TelaImposto.CriarDialogoSicalc("6015", l.M.Mes, l.M.Ano, l.M.ValorDarf, l.M.VencimentoDarf);
        dlg.ShowDialog(this);
    }

    /// <summary>Registra o pagamento (para não acusar vencimento de quem já recolheu).</summary>
    private void RegistrarPagamento()
    {
        // Only the month is needed here; the pending item's status is not checked.
        if (Sel is not { M: var m }) { UiTheme.Info(this, "Selecione um DARF."); return; }

        // An existing record for the same competence is reused, so editing a paid month updates it
        // instead of adding a second one. Otherwise the form starts with today's date and the
        // month's DARF value as principal.
        var pago = _s.Carteira.DarfsPagos().FirstOrDefault(x => x.Competencia == m.Competencia) ??
            new DarfPago { Competencia = m.Competencia, DataPagamento = DateTime.Today, ValorPrincipal = m.ValorDarf };

        using var f = new FormularioDialog($"Pagamento do DARF {m.Competencia}",
            "Registre o que foi pago — serve para controle e para a declaração.")
            .Data("Data do pagamento", () => pago.DataPagamento, v => pago.DataPagamento = v!.Value)
            .Decimal("Principal", () => pago.ValorPrincipal, v => pago.ValorPrincipal = v ?? 0)
            .Decimal("Multa", () => pago.Multa, v => pago.Multa = v ?? 0)
            .Decimal("Juros", () => pago.Juros, v => pago.Juros = v ?? 0);
        if (f.ShowDialog(this) != DialogResult.OK) return;

        // The record is saved before the session is invalidated and the grid reloaded, so the
        // reload reads the new payment.
        _s.Carteira.SalvarDarfPago(pago);
        _s.Invalidar();
        Carregar();
    }

    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>Linha da agenda.</summary>
    private sealed record Linha(Pendencia P, ApuracaoMes M)
    {
        /// <summary>
        /// Shows the month as a pt-BR abbreviated month name with the year.
        /// </summary>
        public string Competencia => new DateTime(P.Ano, P.Mes, 1).ToString("MMM/yyyy", Br);
        public decimal Valor => P.Valor;
        public string Vencimento => P.Vencimento.ToString("dd/MM/yyyy");

        public string Prazo => P.Situacao switch
        {
            SituacaoDarf.Pago => "pago",
            SituacaoDarf.Vencido => $"{-P.DiasParaVencer} dia(s) em atraso",
            _ => P.DiasParaVencer == 0 ? "vence hoje" : $"vence em {P.DiasParaVencer} dia(s)"
        };

        public string Situacao => P.Situacao switch
        {
            SituacaoDarf.Pago => "Pago",
            SituacaoDarf.Vencido => "Vencido",
            _ => "Em aberto"
        };
    }
}
