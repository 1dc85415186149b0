/*
 * Simulates selling part of a current stock, FII, BDR or ETF position in the current month, and
 * shows whether the sale is tax-exempt and the estimated DARF. The constructor reads the month's
 * sales total and the latest common loss once, builds the asset, quantity and price inputs, and
 * wires their change events to Recalcular. Choosing an asset first runs PrefillPreco and then
 * recalculates. Recalcular parses the inputs, stops on missing input or a quantity above the
 * position, passes the rest to PlanejadorVenda.Simular, and fills the verdict, detail and tip
 * labels. The Load handler fills the month context and selects the first asset, which starts that
 * chain.
 */
using System.Globalization;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using WelraFen.App.Ui;

namespace WelraFen.App.Telas;

/// <summary>Quanto posso vender deste ativo sem pagar imposto (e quanto pagaria)? Usa o custo-médio, o
/// contexto do mês (R$ 20 mil de isenção p/ ações à vista) e os prejuízos comuns a compensar.</summary>
public sealed class PlanejadorDialog : Form
{
    /// <summary>
    /// pt-BR culture used for all money and number formatting and for the first parse attempt;
    /// Item.ToString also uses it.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    private readonly Sessao _s;
    /// <summary>
    /// Both are read once in the constructor and are not refreshed while the dialog is open, so
    /// every simulation uses the totals as of opening.
    /// </summary>
    private readonly decimal _vendidoMes, _prejuizoComum;
    private readonly int _ano, _mes;
    /// <summary>
    /// Last price text that PrefillPreco wrote, kept so a price the user typed can be told apart
    /// from an auto-filled one.
    /// </summary>
    private string? _precoAuto;

    private readonly ComboArredondado _ativo = new() { Height = 40 };
    private readonly CaixaArredondada _qtd = new(false) { Height = 40 };
    private readonly CaixaArredondada _preco = new(false) { Height = 40 };
    private readonly Label _contexto = new() { Dock = DockStyle.Top, Height = 66, Font = UiTheme.Base, ForeColor = UiTheme.Texto, Padding = new Padding(2, 4, 2, 4) };
    private readonly Label _veredito = new() { Dock = DockStyle.Top, Height = 44, Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _detalhe = new() { Dock = DockStyle.Fill, Font = UiTheme.Base, ForeColor = UiTheme.Texto, TextAlign = ContentAlignment.TopLeft };
    private readonly Label _dica = new() { Dock = DockStyle.Bottom, Height = 54, Font = UiTheme.Rotulo, ForeColor = UiTheme.Sub };

    public PlanejadorDialog(Sessao s)
    {
        _s = s;
        var hoje = DateTime.Today;
        _ano = hoje.Year;
        _mes = hoje.Month;
        _vendidoMes = PlanejadorVenda.VendidoNoMes(_s.Motor, _ano, _mes);
        // Takes the latest month by year, then by month; for example, of 2023/12 and 2024/01 it
        // uses 2024/01's Comum.PrejuizoACompensar. With no months the value is 0.
        _prejuizoComum = _s.Meses.OrderBy(m => m.Ano).ThenBy(m => m.Mes).LastOrDefault()?.Comum.PrejuizoACompensar ?? 0;

        Text = "Planejador de venda";
        UiTheme.Preparar(this, true);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(560, 620);
        ClientSize = new Size(600, 660);
        Padding = new Padding(22, 16, 22, 16);

        // Only positions with quantity above zero and of these four types are offered, sorted by
        // ticker.
        var posicoes = _s.Motor.PosicaoAtual.Where(p => p.Quantidade > 0 && p.Tipo is TipoAtivo.Acao or TipoAtivo.Fii or TipoAtivo.Bdr or TipoAtivo.Etf)
                        .OrderBy(p => p.Ticker).Select(p => new Item(p)).ToList();
        foreach (var it in posicoes) _ativo.Items.Add(it);

        var entradas = new TableLayoutPanel { Dock = DockStyle.Top, Height = 150, ColumnCount = 2, BackColor = UiTheme.Fundo, Padding = new Padding(0, 4, 0, 8) };
        entradas.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        entradas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The panel has two columns and fills cell by cell, so each call puts the label in column
        // 0 and the field in column 1; the call order sets the row order.
        void Row(string rotulo, Control campo)
        {
            entradas.Controls.Add(new Label { Text = rotulo, AutoSize = false, Height = 40, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.Texto, Font = UiTheme.Base, Margin = new Padding(0, 0, 10, 8) });
            campo.Margin = new Padding(0, 0, 0, 8);
            campo.Dock = DockStyle.Fill;
            entradas.Controls.Add(campo);
        }
        Row("Ativo", _ativo);
        Row("Quantidade a vender", _qtd);
        Row("Preço de venda (R$)", _preco);

        var resultado = new PainelArredondado { Dock = DockStyle.Fill, BackColor = Color.White, Raio = 12, CorBorda = UiTheme.Borda, Padding = new Padding(16, 12, 16, 12) };
        var wrap = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        // _detalhe (Fill) is added before _veredito (Top) because WinForms docks the last-added
        // control first, so the fill takes only the space left below the verdict.
        wrap.Controls.Add(_detalhe);
        wrap.Controls.Add(_veredito);
        resultado.Controls.Add(wrap);
        resultado.Controls.Add(_dica);

        // The price is prefilled before recalculating so that Recalcular sees the new asset's
        // closing price.
        _ativo.Combo.SelectedIndexChanged += (_, _) => { PrefillPreco(); Recalcular(); };
        _qtd.Campo.TextChanged += (_, _) => Recalcular();
        _preco.Campo.TextChanged += (_, _) => Recalcular();

        var botoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(0, 10, 0, 0), BackColor = UiTheme.Fundo };
        var fechar = UiTheme.Botao("Fechar", false);
        fechar.Click += (_, _) => Close();
        CancelButton = fechar;
        botoes.Controls.Add(fechar);

        // Same docking order rule: buttons, header, context and inputs claim their edges first,
        // and resultado fills what remains.
        Controls.Add(resultado);
        Controls.Add(entradas);
        Controls.Add(_contexto);
        Controls.Add(UiTheme.Cabecalho("Planejador de venda", "Simule uma venda e veja na hora se fica isenta e quanto de imposto geraria. Estimativa da operação isolada."));
        Controls.Add(botoes);

        // Setting SelectedIndex raises SelectedIndexChanged, which prefills and recalculates. With
        // no positions, Recalcular returns at once because nothing is selected, so the "no
        // position" message stays shown.
        Load += (_, _) =>
        {
            AtualizarContexto();
            if (posicoes.Count > 0) _ativo.SelectedIndex = 0;
            else _detalhe.Text = "Você ainda não tem posição em ações à vista para simular.";
            Recalcular();
        };
    }

    /// <summary>Pré-preenche quantidade/preço para demonstração (capturas de tela).</summary>
    public void PreencherDemo(decimal qtd, decimal? preco = null)
    {
        // "0.######" keeps up to six decimals and drops trailing zeros: 100 becomes "100" and 12.5
        // becomes "12,5".
        _qtd.Text = qtd.ToString("0.######", Br);
        if (preco.HasValue) _preco.Text = preco.Value.ToString("N2", Br);
        Recalcular();
    }

    private void AtualizarContexto()
    {
        // Remaining exemption is floored at zero: sold 12,500 leaves 7,500; sold 23,000 leaves 0,
        // not -3,000.
        var restante = Math.Max(0m, 20000m - _vendidoMes);
        _contexto.Text = $"Vendas de ações à vista em {new DateTime(_ano, _mes, 1).ToString("MMMM/yyyy", Br)}: {_vendidoMes.ToString("C2", Br)} de {20000m.ToString("C2", Br)}.\n" +
                         $"Ainda dá para vender {restante.ToString("C2", Br)} este mês sem imposto (isenção)." +
                         (_prejuizoComum > 0 ? "\nPrejuízo comum a compensar: " + _prejuizoComum.ToString("C2", Br) + "." : "");
    }

    private void PrefillPreco()
    {
        // With no asset selected, the price box is left untouched.
        if (_ativo.SelectedItem is not Item it) return;
        var fech = _s.Ref.Fechamento(it.P.Ticker, DateTime.Today);
        // The closing price is used when the price box is blank or still holds the closing price
        // filled in for the previous asset. A price the user typed is kept when the asset changes,
        // and a missing or zero closing price leaves the box empty.
        if (string.IsNullOrWhiteSpace(_preco.Text) || _preco.Text == _precoAuto)
            _preco.Text = _precoAuto = fech is > 0 ? fech.Value.ToString("N2", Br) : "";
    }

    /// <summary>
    /// Tries pt-BR first ("1.234,56") and falls back to invariant ("1234.56"). A dot with no comma
    /// is read as pt-BR grouping only when three digits follow the last dot ("1.000"); otherwise
    /// it is the decimal point ("10.5"). Any text that neither culture can parse becomes 0, and
    /// Recalcular treats 0 as "no input" and does not report an error.
    /// </summary>
    private static decimal Parse(string s) => !PontoDecimal((s ?? "").Trim()) && decimal.TryParse((s ?? "").Trim(), NumberStyles.Any, Br, out var v) ? v
        : decimal.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0m;

    /// <summary>
    /// Length minus the last dot's index equals 4 only when exactly three characters follow that
    /// dot. "2.50" gives 4 - 1 = 3, so the dot is decimal; "12.000" gives 6 - 2 = 4, so the dot is
    /// grouping.
    /// </summary>
    private static bool PontoDecimal(string s) => s.Contains('.') && !s.Contains(',') && s.Length - s.LastIndexOf('.') != 4;

    private void Recalcular()
    {
        string Reais(decimal v) => v.ToString("C2", Br);
        if (_ativo.SelectedItem is not Item it) return;
        decimal qtd = Parse(_qtd.Text), preco = Parse(_preco.Text);

        // Clears the verdict and tip as well, so results from earlier input are not left on
        // screen.
        if (qtd <= 0 || preco <= 0)
        {
            _veredito.Text = "";
            _dica.Text = "";
            _detalhe.Text = "Informe a quantidade e o preço de venda para simular.";
            return;
        }
        // A sale larger than the position is not simulated. ForeColor is set here and in every
        // verdict branch below, because a stale color would otherwise carry over.
        if (qtd > it.P.Quantidade)
        {
            _veredito.Text = "⚠ Quantidade acima da posição";
            _veredito.ForeColor = UiTheme.Laranja;
            _detalhe.Text = $"Você tem {it.P.Quantidade:N0} cota(s) de {it.P.Ticker}. Ajuste a quantidade.";
            _dica.Text = "";
            return;
        }

        // Simular receives the month's sales before this sale; r.VendasMesDepois is the total
        // including it.
        var r = PlanejadorVenda.Simular(it.P, qtd, preco, _vendidoMes, _prejuizoComum);
        // Exemption is checked first, so an exempt sale with a gain still shows R$ 0,00 tax. A
        // non-exempt loss is shown as a positive amount through -r.Ganho.
        if (r.Isento) { _veredito.Text = "✓ Venda isenta — imposto R$ 0,00"; _veredito.ForeColor = UiTheme.Verde; }
        else if (r.Ganho <= 0) { _veredito.Text = "Prejuízo de " + Reais(-r.Ganho) + " — sem imposto"; _veredito.ForeColor = UiTheme.Laranja; }
        else { _veredito.Text = "DARF estimado: " + Reais(r.DarfEstimado); _veredito.ForeColor = UiTheme.Vermelho; }

        var linhas = new List<string>
        {
            $"Receita da venda:      {Reais(r.Receita)}   ({qtd:N0} × {Reais(preco)})",
            "Preço médio (custo):   " + r.CustoMedio.ToString("N4", Br),
            "Resultado:             " + (r.Ganho >= 0 ? "ganho " : "prejuízo ") + Reais(Math.Abs(r.Ganho)),
            "",
            r.EhAcaoParaIsencao
                ? $"Vendas de ações no mês com esta venda: {Reais(r.VendasMesDepois)} (limite {Reais(20000m)})"
                : $"{it.P.Tipo.Nome()} não tem isenção de 20 mil — é sempre tributado."
        };
        // Tax lines appear only for a taxable gain. The 15% and 0,005% in the labels are fixed
        // text; the amounts come from r.
        if (!r.Isento && r.Ganho > 0)
        {
            // The compensated loss and the reduced base are shown only when some loss was actually
            // used.
            if (r.PrejuizoCompensado > 0) linhas.Add("Prejuízo compensado:   " + Reais(r.PrejuizoCompensado) + "  →  base " + Reais(r.BaseCalculo));
            linhas.Add("Imposto (15%):         " + Reais(r.ImpostoDevido));
            linhas.Add("IRRF na fonte (0,005%): " + Reais(r.Irrf) + "  (abatido no DARF)");
        }
        _detalhe.Text = string.Join("\n", linhas);

        // The share-count hint appears only for an asset eligible for exemption that still has
        // exempt room; the disclaimer always appears.
        _dica.Text = r.EhAcaoParaIsencao && r.CotasIsentasRestantes > 0
            ? $"Dica: ao preço de {Reais(preco)}, você ainda pode vender ~{r.CotasIsentasRestantes:N0} cota(s) deste ativo este mês sem imposto.\n" +
              "Estimativa isolada: não considera outras vendas no mês, day trade nem custos de corretagem."
            : "Estimativa isolada: não considera outras vendas no mês, day trade nem custos de corretagem.";
    }

    /// <summary>
    /// Wraps a position for the combo box. ToString supplies the text a ComboBox shows for each
    /// entry, and PrefillPreco and Recalcular recover the position from SelectedItem through the
    /// pattern match on Item.
    /// </summary>
    private sealed record Item(PosicaoFinal P) { public override string ToString() => $"{P.Ticker} — {P.Quantidade:N0} cota(s) • PM {P.PrecoMedio.ToString("N2", PlanejadorDialog.Br)}"; }
}
