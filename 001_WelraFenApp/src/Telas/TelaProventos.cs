/*
 * Lists the income payments recorded in the portfolio, newest payment date first, and lets the
 * user add, edit and delete them. Atualizar creates the grid columns only on the first call, when
 * the grid has none, then rebinds the list on every call and writes a footer. Novo and Editar both
 * fill a Provento through Dialogo and save it only when the dialog closes with OK, returning false
 * otherwise.
 */
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using WelraFen.App.Ui;

namespace WelraFen.App.Telas;

public sealed class TelaProventos : TelaLista
{
    public TelaProventos(Sessao s) : base(s, "Proventos","Dividendos, JCP, rendimentos de FII e aluguel de ações (BTC) recebidos — vão para a declaração anual (isentos / tributação exclusiva).", true) { }

    public override void Atualizar()
    {
        if (G.Columns.Count == 0)
        {
            UiTheme.Col(G, "Pagamento", "DataPagamento", "dd/MM/yyyy", 100);
            UiTheme.Col(G, "Ticker", "Ticker", null, 100);
            UiTheme.Col(G, "Tipo", "Tipo", null, 130);
            UiTheme.Col(G, "Valor bruto", "ValorBruto", "N2", 120);
            UiTheme.Col(G, "IR retido", "IrRetido", "N2", 100);
            UiTheme.Col(G, "CNPJ fonte pagadora", "CnpjFontePagadora", null, 0);
        }
        var lista = S.Carteira.Proventos().OrderByDescending(p => p.DataPagamento).ToList();
        G.DataSource = lista;
        // The count covers all payments, but the money total covers only those paid in the current
        // calendar year, each as gross minus withheld tax; for example, 100.00 gross with 15.00
        // withheld adds 85.00.
        Rodape.Text = $"{lista.Count} lançamento(s) • {DateTime.Today.Year}: {lista.Where(p => p.DataPagamento.Year == DateTime.Today.Year).Sum(p => p.ValorBruto - p.IrRetido):C2} líquidos";
    }

    protected override bool Novo()
    {
        var p = new Provento { DataPagamento = DateTime.Today, Tipo = TipoProvento.Dividendo };
        if (!Dialogo(p)) return false;
        S.Carteira.SalvarProvento(p); return true;
    }
    protected override bool Editar(object item)
    {
        var orig = (Provento)item;
        // Editar fills a new object that keeps the original Id, so the item shown in the grid is
        // not changed if the dialog is cancelled.
        var p = new Provento { Id = orig.Id, DataPagamento = orig.DataPagamento, Ticker = orig.Ticker, Tipo = orig.Tipo, ValorBruto = orig.ValorBruto, IrRetido = orig.IrRetido, CnpjFontePagadora = orig.CnpjFontePagadora };
        if (!Dialogo(p)) return false;
        S.Carteira.SalvarProvento(p); return true;
    }

    private bool Dialogo(Provento p)
    {
        var ativos = S.Carteira.Ativos();
        using var f = new FormularioDialog("Provento", "JCP: informe o bruto e o IR retido (15%). Dividendos e rendimentos de FII: normalmente sem IR.")
            .Data("Data de pagamento", () => p.DataPagamento, v => p.DataPagamento = v!.Value)
            .Texto("Ticker", () => p.Ticker, v => p.Ticker = Tickers.Normalizar(v), true)
            .Enum("Tipo", () => p.Tipo, v => p.Tipo = v, t => t switch { TipoProvento.Jcp => "Juros sobre capital próprio", TipoProvento.RendimentoFii => "Rendimento de FII/Fiagro", TipoProvento.Dividendo => "Dividendos", TipoProvento.AluguelAcoes => "Aluguel de ações (BTC)", _ => "Outro" })
            .Decimal("Valor bruto", () => p.ValorBruto, v => p.ValorBruto = v.GetValueOrDefault())
            .Decimal("IR retido na fonte", () => p.IrRetido, v => p.IrRetido = v.GetValueOrDefault())
            .Texto("CNPJ da fonte pagadora", () => p.CnpjFontePagadora ?? (ativos.TryGetValue(p.Ticker, out var a) ? a.Cnpj : null),
                   v => p.CnpjFontePagadora = string.IsNullOrWhiteSpace(v) ? null : v);
        // The first failing check supplies the message and null means valid. IR equal to the gross
        // value passes, and only IR above gross is rejected.
        f.Validar = () => string.IsNullOrWhiteSpace(p.Ticker) ? "Informe o ticker."
            : p.ValorBruto <= 0 ? "Valor deve ser maior que zero."
            : p.IrRetido > p.ValorBruto ? "IR retido maior que o bruto." : null;
        return f.ShowDialog(this) == DialogResult.OK;
    }

    protected override bool Excluir(List<object> itens)
    {
        // Each item is cast to Provento, so an item of any other type throws here. Each payment is
        // then deleted by its Id.
        foreach (Provento p in itens) S.Carteira.ExcluirProvento(p.Id);
        return true;
    }
}
