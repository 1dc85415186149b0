/*
 * Shows every asset in the portfolio and lets the user classify it, create it or edit it through a
 * form dialog; deletion is refused. Each refresh first looks for tickers that appear in operations
 * or initial positions but have no asset yet. It builds a suggested asset for each of them, saves
 * it, and then lists everything with unclassified assets first. Editing works on a fresh copy of
 * the asset. That copy is saved only when the dialog returns OK, and an option's subtype is always
 * derived again from its ticker on save.
 */
using WelraFen.App.Ui;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using WelraFen.Core.Notas;

namespace WelraFen.App.Telas;

public sealed class TelaAtivos : TelaLista, ITelaFocavel
{
    public void Focar(string chave)
    {
        if (string.IsNullOrWhiteSpace(chave)) return;
        // A blank key is ignored, and the ticker match ignores case.
        SelecionarGrade(o => o is AtivoView a && a.Ticker.Equals(chave, StringComparison.OrdinalIgnoreCase));
    }

    public TelaAtivos(Sessao s) : base(s, "Ativos",
        "Classificação tributária de cada ativo. FII/ETF/Unit têm regras diferentes — confira os marcados em amarelo. Informe CNPJ para a declaração.",
        crud: true)
    {
        G.CellFormatting += (_, e) =>
        {
            // A negative RowIndex is skipped, and only rows bound to an asset view with an
            // undefined type get the yellow background.
            if (e.RowIndex >= 0 && e.CellStyle != null && G.Rows[e.RowIndex].DataBoundItem is AtivoView a
                && a.Tipo == TipoAtivo.Indefinido)
                e.CellStyle.BackColor = UiTheme.AmareloFundo;
        };
    }

    public override void Atualizar()
    {
        // Columns are added only on the first refresh, so later refreshes don't duplicate them.
        if (G.Columns.Count == 0)
        {
            UiTheme.Col(G, "Ticker", "Ticker", null, 100);
            UiTheme.Col(G, "Tipo", "TipoNome", null, 150);
            UiTheme.Col(G, "Nome", "Nome", null);
            UiTheme.Col(G, "CNPJ", "Cnpj", null, 150);
            UiTheme.Col(G, "Ativo-objeto", "AtivoObjeto", null, 100);
            UiTheme.Col(G, "Strike", "Strike", "N2", 80);
            UiTheme.Col(G, "Vencimento", "Vencimento", "dd/MM/yyyy", 100);
        }

        var tudo = S.Carteira.Ativos();

        // Auto-cria ativos com tipo resolvido pelo dicionário (ITSA4→Ação, HGLG11→FII…).
        foreach (var tk in S.Carteira.Operacoes().Select(o => o.Ticker)
                     .Concat(S.Carteira.PosicoesIniciais().Select(p => p.Ticker)).Distinct())
        {
            if (tudo.ContainsKey(tk)) continue;
            // The suggestion uses today's date as its reference date.
            var novo = ResolvedorTickers.SugerirAtivo(tk, S.Ref, DateTime.Today);
            S.Carteira.SalvarAtivo(novo);
            // The new asset is also put into the loaded dictionary, so it is listed in this same
            // refresh without reading the assets again.
            tudo[tk] = novo;
        }

        // Ordering by a bool puts false before true, so undefined types come first. For example,
        // an undefined ZZZZ3 is listed before a classified AAAA3, and ties are then sorted by
        // ticker.
        var lista = tudo.Values.OrderBy(a => a.Tipo != TipoAtivo.Indefinido).ThenBy(a => a.Ticker)
            .Select(a => new AtivoView(a)).ToList();
        G.DataSource = lista;
        Rodape.Text = $"{lista.Count} ativo(s) • {lista.Count(a => a.Tipo == TipoAtivo.Indefinido)} sem classificação";
    }

    protected override bool Novo()
    {
        var a = new Ativo();
        // Salvar runs only when the dialog returns OK, because && short-circuits.
        return Dialogo(a, "Novo ativo") && Salvar(a);
    }

    protected override bool Editar(object item)
    {
        var o = ((AtivoView)item).Original;
        // The dialog's setters write into this copy, so the listed original is not touched by the
        // form.
        var a = new Ativo
        {
            Ticker = o.Ticker,
            Tipo = o.Tipo,
            Nome = o.Nome,
            Cnpj = o.Cnpj,
            TipoOpcao = o.TipoOpcao,
            AtivoObjeto = o.AtivoObjeto,
            Strike = o.Strike,
            Vencimento = o.Vencimento
        };
        return Dialogo(a, "Ativo " + a.Ticker) && Salvar(a);
    }

    private bool Salvar(Ativo a)
    {
        // For options the subtype is recomputed from the ticker, and it replaces any earlier
        // value.
        if (a.Tipo == TipoAtivo.Opcao) a.TipoOpcao = Tickers.TipoDaOpcao(a.Ticker);
        S.Carteira.SalvarAtivo(a);
        return true;
    }

    private bool Dialogo(Ativo a, string titulo)
    {
        // The ticker and underlying asset are normalized as they are entered. A blank CNPJ or
        // underlying asset is stored as null, while strike and expiry may be left empty.
        using var d = new FormularioDialog(titulo,
            "FII/Fiagro: 20% e ficha própria. Ação/Unit: isenção até R$ 20 mil/mês. " +
            "ETF/BDR: 15%, sem isenção. Opção: vencimento define quando vira pó.")
            .Texto("Ticker", () => a.Ticker, v => a.Ticker = Tickers.Normalizar(v))
            .Combo("Tipo", TiposAtivo(), () => a.Tipo, v => a.Tipo = (TipoAtivo)v)
            .Texto("Nome", () => a.Nome, v => a.Nome = v)
            .Texto("CNPJ", () => a.Cnpj, v => a.Cnpj = string.IsNullOrWhiteSpace(v) ? null : v)
            .Texto("Ativo-objeto (opção)", () => a.AtivoObjeto,
                v => a.AtivoObjeto = string.IsNullOrWhiteSpace(v) ? null : Tickers.Normalizar(v))
            .Decimal("Strike (opção)", () => a.Strike, v => a.Strike = v, 2, true)
            .Data("Vencimento (opção)", () => a.Vencimento, v => a.Vencimento = v, true);

        // Returning null lets the dialog close, and any string is shown as the reason it can't. An
        // option with no expiry is rejected.
        d.Validar = () =>
        {
            if (string.IsNullOrWhiteSpace(a.Ticker)) return "Informe o ticker.";
            if (a.Tipo == TipoAtivo.Opcao && !a.Vencimento.HasValue) return "Opção precisa de vencimento.";
            return null;
        };
        return d.ShowDialog(this) == DialogResult.OK;
    }

    protected override bool Excluir(List<object> itens)
    {
        UiTheme.Info(this, "Ativos usados em operações não são excluídos — apenas reclassifique.");
        // Nothing is deleted and the return value is always false.
        return false;
    }

    /// <summary>
    /// The property names match the DataPropertyName strings of the columns, and each one reads
    /// through to the wrapped asset.
    /// </summary>
    private sealed record AtivoView(Ativo Original)
    {
        public string TipoNome => Original.Tipo.Nome();
        public string Ticker => Original.Ticker;
        public TipoAtivo Tipo => Original.Tipo;
        public string? Nome => Original.Nome;
        public string? Cnpj => Original.Cnpj;
        public string? AtivoObjeto => Original.AtivoObjeto;
        public decimal? Strike => Original.Strike;
        public DateTime? Vencimento => Original.Vencimento;
    }
}
