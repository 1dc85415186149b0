/*
 * Shows every stored operation, both from brokerage notes and manual, in a grid with a text
 * filter, and lets the user create, edit or delete them, plus two context-menu wizards. Atualizar
 * reloads all operations from S.Carteira into _todas, and Filtrar projects them into Linha rows
 * bound to G. The helpers for the last broker, known tickers and open term positions all read the
 * cached _todas, so they reflect the most recent Atualizar. Each create/edit path fills an
 * Operacao through a FormularioDialog, saves it with SalvarOperacao, then calls GarantirAtivo so
 * unknown tickers get an asset record.
 */
using System.Windows.Forms;
using WelraFen.App.Ui;
using WelraFen.Core.Dominio;

namespace WelraFen.App.Telas;

/// <summary>Visão plana das IRPF_OPERA. Operação fora de nota (manual ou corrigida) é editada/excluída aqui.</summary>
public sealed class TelaOperacoes : TelaLista, ITelaFocavel
{
    /// <summary>
    /// Every text change in this box re-runs Filtrar, so typing filters live.
    /// </summary>
    private readonly CaixaArredondada _filtro = new(false) { Width = 220, Height = 36 };
    /// <summary>
    /// Empty until the first Atualizar, so the wizards and the default-broker and ticker
    /// suggestions see no operations before then.
    /// </summary>
    private List<Operacao> _todas = [];

    public TelaOperacoes(Sessao s) : base(s, "Operações",
        "Todas as operações (de notas e manuais). Insert lança operação manual; Enter edita; digite no filtro para buscar por ticker.", true)
    {
        _filtro.Campo.PlaceholderText = "Filtrar ticker / ano...";
        _filtro.Campo.TextChanged += (_, _) => Filtrar();
        // Down arrow hands focus from the filter to the grid so keyboard navigation continues into
        // the rows.
        _filtro.Campo.KeyDown += (_, e) => { if (e.KeyCode == Keys.Down) { G.Focus(); e.Handled = true; } };
        var barra = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Fundo };
        barra.Controls.Add(_filtro);
        // WinForms docks children from the highest index down, so index Count - 2 makes this bar
        // dock right after the last child.
        Controls.Add(barra); Controls.SetChildIndex(barra, Controls.Count - 2); // abaixo do título
    }

    public void Focar(string chave)
    {
        // A blank key leaves the current filter untouched; otherwise setting Text fires
        // TextChanged, which runs Filtrar without an explicit call.
        if (string.IsNullOrWhiteSpace(chave)) return;
        _filtro.Campo.Text = chave;       // filtra pelo ticker/ano
        G.Focus();
    }

    /// <summary>Ações extras: assistente de subscrição de direitos e liquidação de termo.</summary>
    protected override void AdicionarItensMenu(MenuContexto m)
    {
        m.Separador();
        // Invalidate and reload only when the wizard actually saved; a cancelled dialog returns
        // false and changes nothing.
        m.Item("Assistente de subscrição...", "\uE710", () => { if (AssistenteSubscricao()) { S.Invalidar(); Atualizar(); } });
        m.Item("Liquidar termo (por diferença)...", "\uE710", () => { if (LiquidarTermo()) { S.Invalidar(); Atualizar(); } });
    }

    // ----- Liquidar termo por diferença -----
    /// <summary>Posição a termo em aberto por ticker (qtd comprada positiva, vendida negativa), só de ordens a termo.</summary>
    private Dictionary<string, decimal> TermosEmAberto() => _todas
        .Where(o => o.Mercado == Mercado.Termo)
        .GroupBy(o => o.Ticker)
        .Select(g => (Ticker: g.Key, Qtd: g.Sum(o => o.Lado == Lado.Compra ? o.Quantidade : -o.Quantidade)))
        .Where(x => x.Qtd != 0)
        .ToDictionary(x => x.Ticker, x => x.Qtd);

    /// <summary>Encerra um termo em aberto pela liquidação financeira (diferença vira outra operação a termo).</summary>
    private bool LiquidarTermo()
    {
        // Positions are netted per ticker over termo operations only, e.g. a 100-share termo buy
        // and a 30-share termo sell give +70; a ticker netting to zero is dropped, so an empty
        // result means nothing to settle.
        var abertos = TermosEmAberto();
        if (abertos.Count == 0)
        {
            UiTheme.Info(this, "Não há posição a termo em aberto.\n\nLance a compra/venda a termo primeiro (Operações → Novo, mercado \"Termo\"), depois use este assistente para liquidar.");
            return false;
        }
        // Preselects the highlighted row's ticker when it is a termo with an open position;
        // otherwise the first key of the dictionary is used.
        var sel = G.CurrentRow?.DataBoundItem is Linha ln ? ln.O : null;
        string ticker = sel is { Mercado: Mercado.Termo } && abertos.ContainsKey(sel.Ticker) ? sel.Ticker : abertos.Keys.First();
        // The broker comes from the selected row even if that row is not a termo; without a
        // selection it falls back to the most recent broker.
        var liq = new Operacao { Data = DateTime.Today, Corretora = sel?.Corretora ?? UltimaCorretora(), Mercado = Mercado.Termo };
        var itens = abertos.Select(kv => (object)new FormularioDialog.ItemCombo(kv.Key,
            $"{kv.Key}  ({(kv.Value > 0 ? "comprado" : "vendido")} {Math.Abs(kv.Value):0.##})")).ToArray();
        using var f = new FormularioDialog("Liquidar termo por diferença",
            "Encerra uma posição a termo em aberto pela diferença de preço (liquidação financeira/antecipada). " +
            "Cria a operação de fechamento no mercado a termo; o resultado entra na ficha de mercado a termo (sem isenção de 20 mil).")
            .Combo("Posição a termo", itens,
                () => ticker, v => ticker = (string)v!)
            .Data("Data da liquidação", () => liq.Data, v => liq.Data = v!.Value)
            .Decimal("Preço de liquidação (R$/ação)", () => liq.Preco, v => liq.Preco = v.GetValueOrDefault(), 4,
                dica: "Preço de referência do ativo na liquidação.")
            .Decimal("Custos (se houver)", () => liq.Custos, v => liq.Custos = v.GetValueOrDefault(), 2);
        // Only the price is validated because quantity and side are not asked; they are derived
        // from the open position after the dialog.
        f.Validar = () => liq.Preco <= 0 ? "Informe o preço de liquidação." : null;
        if (f.ShowDialog(this) != DialogResult.OK) return false;

        // The dialog offers only keys of abertos and ticker starts as one of them, so the lookup
        // finds the net position computed before the dialog opened.
        decimal pend = abertos[ticker];
        liq.Ticker = ticker;
        liq.Quantidade = Math.Abs(pend);
        // The closing side is the opposite of the position: +70 becomes a sell of 70 and -50
        // becomes a buy of 50, netting the ticker back to zero.
        liq.Lado = pend > 0 ? Lado.Venda : Lado.Compra;
        liq.Observacao = "Liquidação de termo (por diferença)";
        S.Carteira.SalvarOperacao(liq);
        GarantirAtivo(liq);
        return true;
    }

    private bool AssistenteSubscricao()
    {
        // A subscription is recorded as a plain buy in the cash market, defaulting to today and
        // the latest broker.
        var o = new Operacao { Data = DateTime.Today, Lado = Lado.Compra, Mercado = Mercado.Vista, Corretora = UltimaCorretora() };
        using var f = new FormularioDialog("Assistente de subscrição",
            "Você exerceu direitos de subscrição e recebeu novas ações pagando o preço de subscrição. Isso entra como uma COMPRA das novas ações — o preço médio é recalculado automaticamente.")
            .Data("Data da subscrição", () => o.Data, v => o.Data = v!.Value)
            .Texto("Corretora", () => o.Corretora, v => o.Corretora = v!, true)
            .Texto("Ação recebida (ticker)", () => o.Ticker, v => o.Ticker = v!, true, dica: "A ação que você passou a ter (ex.: PETR4).")
            .Decimal("Quantidade subscrita", () => o.Quantidade, v => o.Quantidade = v.GetValueOrDefault(), 0)
            .Decimal("Preço de subscrição (R$/ação)", () => o.Preco, v => o.Preco = v.GetValueOrDefault(), 4)
            .Decimal("Custos (se houver)", () => o.Custos, v => o.Custos = v.GetValueOrDefault(), 2);
        // A zero subscription price passes; only a negative price is refused, while quantity must
        // be strictly positive.
        f.Validar = () => string.IsNullOrWhiteSpace(o.Ticker) ? "Informe a ação." :
            o.Quantidade <= 0 ? "Quantidade deve ser maior que zero." : o.Preco < 0 ? "Preço inválido." : null;
        if (f.ShowDialog(this) != DialogResult.OK) return false;
        // Set after the dialog, so this label always replaces whatever the user could have typed.
        o.Observacao = "Subscrição";
        S.Carteira.SalvarOperacao(o);
        GarantirAtivo(o);
        return true;
    }

    public override void Atualizar()
    {
        // Columns are built only on the first call; the third argument of each matches a Linha
        // property name such as CV or Obs.
        if (G.Columns.Count == 0)
        {
            UiTheme.Col(G, "Data", "Data", "dd/MM/yyyy", 95);
            UiTheme.Col(G, "Corretora", "Corretora", null, 170);
            UiTheme.Col(G, "C/V", "CV", null, 45);
            UiTheme.Col(G, "Ticker", "Ticker", null, 95);
            UiTheme.Col(G, "Mercado", "Mercado", null, 150);
            UiTheme.Col(G, "Qtd", "Quantidade", "N0", 80);
            UiTheme.Col(G, "Preço", "Preco", "N2", 85);
            UiTheme.Col(G, "Valor", "Valor", "N2", 105);
            UiTheme.Col(G, "Custos", "Custos", "N2", 75);
            UiTheme.Col(G, "Origem", "Origem", null, 70);
            UiTheme.Col(G, "Obs.", "Obs", null, 0);
        }
        // Reloads the cache and reapplies the current filter text rather than clearing it.
        _todas = S.Carteira.Operacoes();
        Filtrar();
    }

    private void Filtrar()
    {
        // The query is trimmed and uppercased; tickers are compared as stored, the year must match
        // exactly (e.g. "2023") and the broker is compared uppercased. An empty query keeps all
        // rows.
        string q = _filtro.Text.Trim().ToUpperInvariant();
        // Newest dates first, and within one date the higher Sequencia comes first.
        var lista = _todas
            .Where(o => q == "" || o.Ticker.Contains(q) || o.Data.Year.ToString() == q || o.Corretora.ToUpperInvariant().Contains(q))
            .OrderByDescending(o => o.Data).ThenByDescending(o => o.Sequencia)
            .Select(o => new Linha(o)).ToList();
        G.DataSource = lista;
        Rodape.Text = $"{lista.Count} operação(ões)";
    }

    // ----- CRUD -----
    protected override bool Novo()
    {
        // Same defaults as the subscription wizard: buy, cash market, today, latest broker.
        var o = new Operacao { Data = DateTime.Today, Lado = Lado.Compra, Mercado = Mercado.Vista, Corretora = UltimaCorretora() };
        if (!Dialogo(o, "Nova operação manual")) return false;
        S.Carteira.SalvarOperacao(o);
        GarantirAtivo(o);
        return true;
    }

    /// <summary>
    /// Broker of the latest-dated operation; the sort is stable, so ties keep the first one in
    /// _todas. Returns "" when there are no operations.
    /// </summary>
    private string UltimaCorretora() => _todas.OrderByDescending(o => o.Data).Select(o => o.Corretora).FirstOrDefault() ?? "";
    /// <summary>
    /// Merges tickers from operations and registered assets, uppercases them so differing case
    /// collapses, drops blanks and sorts them for the dialog combo.
    /// </summary>
    private IEnumerable<string> TickersConhecidos() => _todas.Select(o => o.Ticker).Concat(S.Carteira.Ativos().Keys)
        .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.ToUpperInvariant()).Distinct().OrderBy(t => t);
    /// <summary>
    /// Unlike tickers, broker names are deduplicated case-sensitively.
    /// </summary>
    private IEnumerable<string> CorretorasConhecidas() => _todas.Select(o => o.Corretora).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c);

    protected override bool Editar(object item)
    {
        // The dialog edits a field-by-field copy, so cancelling leaves src and the grid row
        // unchanged; Id, NotaId and Sequencia keep the copy tied to the same record and note.
        var src = ((Linha)item).O;
        var o = new Operacao
        {
            Id = src.Id, NotaId = src.NotaId, Sequencia = src.Sequencia, Data = src.Data, Corretora = src.Corretora, Ticker = src.Ticker,
            Lado = src.Lado, Mercado = src.Mercado, Quantidade = src.Quantidade, Preco = src.Preco, Custos = src.Custos,
            OpcaoExercida = src.OpcaoExercida, Especificacao = src.Especificacao, Observacao = src.Observacao,
            TaxaBtc = src.TaxaBtc, DeduzirBtc = src.DeduzirBtc
        };
        // A note link changes only the dialog title here; date and broker stay editable.
        bool veioDeNota = src.NotaId.HasValue;
        if (!Dialogo(o, veioDeNota ? "Editar operação (da nota — data/corretora vêm da nota)" : "Editar operação")) return false;
        S.Carteira.SalvarOperacao(o);
        GarantirAtivo(o);
        return true;
    }

    /// <summary>
    /// Display names for the grid and the market combo; any value not listed falls back to its enum
    /// name.
    /// </summary>
    internal static string NomeMercado(Mercado m) => m switch
    {
        Mercado.Vista => "À vista",
        Mercado.ExercicioOpcaoCompra => "Exercício de opção de compra",
        Mercado.ExercicioOpcaoVenda => "Exercício de opção de venda",
        Mercado.OpcaoCompra => "Opção de compra",
        Mercado.OpcaoVenda => "Opção de venda",
        Mercado.Fracionario => "Fracionário",
        Mercado.Leilao => "Leilão / venda de frações",
        Mercado.Termo => "Termo",
        Mercado.FuturoBmf => "Futuro BM&F (índice/dólar)",
        _ => m.ToString()
    };

    /// <summary>Diálogo de uma operação. Para exercício, o preço do strike é informado no campo "Preço unitário"
    /// e o "Custos" pode ter o prêmio da opção (o cálculo de ações soma os dois no valor da posição).</summary>
    private bool Dialogo(Operacao o, string titulo)
    {
        // Each field is a getter/setter pair over o, and Validar reads o directly, so the setters
        // have written into o by the time validation runs.
        using var f = new FormularioDialog(titulo, "Para exercício de opção, escolha o mercado \"Exercício\" e informe a opção exercida — o prêmio entra no custo/preço automaticamente.")
            .Data("Data do pregão", () => o.Data, v => o.Data = v!.Value)
            .TextoCombo("Corretora", CorretorasConhecidas(), () => o.Corretora, v => o.Corretora = v, dica: "Mesma corretora casa day trade — escolha a já usada.")
            .Combo("Compra / Venda", new object[] { new FormularioDialog.ItemCombo(Lado.Compra, "Compra"), new FormularioDialog.ItemCombo(Lado.Venda, "Venda") },
                () => o.Lado, v => o.Lado = (Lado)v!)
            .Enum<Mercado>("Mercado", () => o.Mercado, v => o.Mercado = v, NomeMercado)
            .TextoCombo("Ticker", TickersConhecidos(), () => o.Ticker, v => o.Ticker = v, true,
                dica: "Escolha um já usado ou digite um novo. No exercício: o ativo-objeto (ex.: PETR4).")
            .Decimal("Quantidade", () => o.Quantidade, v => o.Quantidade = v.GetValueOrDefault(), 0)
            .Decimal("Preço unitário", () => o.Preco, v => o.Preco = v.GetValueOrDefault(), 4, dica: "No exercício: o preço de exercício (strike).")
            .Decimal("Custos (taxas + corretagem)", () => o.Custos, v => o.Custos = v.GetValueOrDefault(), 2)
            // Dedução do aluguel de BTC — só venda a descoberto (tomador). A RFB é contra a dedução.
            .Decimal("Taxa de aluguel BTC (tomador)", () => o.TaxaBtc, v => o.TaxaBtc = v.GetValueOrDefault(), 2, true,
                dica: "Só se você VENDEU A DESCOBERTO tomando ações emprestadas e pagou aluguel por isso.")
            .Combo("Deduzir a taxa BTC?", new object[] { new FormularioDialog.ItemCombo(false, "Não (recomendado)"), new FormularioDialog.ItemCombo(true, "Sim, por minha conta e risco") },
                () => o.DeduzirBtc, v => o.DeduzirBtc = (bool)v!,
                dica: "⚠ A Receita Federal se posicionou CONTRA a dedução do aluguel pago pelo tomador. Por padrão NÃO é deduzido; só marque Sim ciente desse fato.")
            .Texto("Opção exercida", () => o.OpcaoExercida, v => o.OpcaoExercida = string.IsNullOrWhiteSpace(v) ? null : v, true,
                dica: "Só para exercício (ex.: PETRC400).")
            .Texto("Observação", () => o.Observacao, v => o.Observacao = string.IsNullOrWhiteSpace(v) ? null : v);
        f.Validar = () =>
        {
            // Checked in order, so only the first failing rule is reported.
            if (string.IsNullOrWhiteSpace(o.Ticker)) return "Informe o ticker.";
            if (o.Quantidade <= 0) return "Quantidade deve ser maior que zero.";
            if (o.Preco < 0 || o.Custos < 0) return "Preço/custos não podem ser negativos.";
            // A broker is required because day-trade matching groups operations by broker.
            if (string.IsNullOrWhiteSpace(o.Corretora)) return "Informe a corretora (day trade exige a mesma corretora).";
            return null;
        };
        // Saving is left to the caller; this only reports whether the user confirmed.
        return f.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>Garante que o ativo exista e tenha categoria sugerida.</summary>
    private void GarantirAtivo(Operacao o)
    {
        // The asset map is read once, before the loop.
        var ativos = S.Carteira.Ativos();
        // Both the traded ticker and the exercised option may need an asset record; a null or
        // blank option is skipped.
        foreach (string t in new[] { o.Ticker, o.OpcaoExercida })
        {
            if (string.IsNullOrWhiteSpace(t)) continue;
            // Existence is checked with the normalized ticker, but SugerirAtivo receives the text
            // as typed.
            string n = Core.Calculo.Tickers.Normalizar(t);
            if (ativos.ContainsKey(n)) continue;
            S.Carteira.SalvarAtivo(Core.Notas.ResolvedorTickers.SugerirAtivo(t, S.Ref, o.Data));
        }
    }

    protected override bool Excluir(List<object> itens)
    {
        // Confirmation is asked only when at least one selected row came from a note; manual rows
        // are deleted without asking.
        int delNota = itens.Cast<Linha>().Count(l => l.O.NotaId.HasValue);
        if (delNota > 0 && !UiTheme.Confirmar(this, $"{delNota} operação(ões) vêm de nota de corretagem. Excluir mesmo assim? (a nota fica com operações a menos)")) return false;
        // Deletes one at a time by Id; the caller is told a change happened by returning true.
        foreach (Linha l in itens) S.Carteira.ExcluirOperacao(l.O.Id);
        return true;
    }

    // Colunas derivadas só para exibição — uma por cabeçalho (evita colunas duplicadas).
    private sealed record Linha(Operacao O)
    {
        public DateTime Data => O.Data;
        public string Corretora => O.Corretora;
        /// <summary>
        /// Any side other than Compra is shown as "V".
        /// </summary>
        public string CV => O.Lado == Lado.Compra ? "C" : "V";
        public string Ticker => O.Ticker;
        public string Mercado => NomeMercado(O.Mercado);
        public decimal Quantidade => O.Quantidade;
        public decimal Preco => O.Preco;
        public decimal Valor => O.Valor;
        public decimal Custos => O.Custos;
        /// <summary>
        /// Origin depends only on whether a note id is set.
        /// </summary>
        public string Origem => O.NotaId.HasValue ? "Nota" : "Manual";
        /// <summary>
        /// With option XYZC40 and note "exercicio" this shows "opção XYZC40 exercicio"; with no
        /// option only the observation shows.
        /// </summary>
        public string Obs => (O.OpcaoExercida == null ? "" : $"opção {O.OpcaoExercida} ") + O.Observacao;
    }
}
