/*
 * Lists corporate events, newest first, and adds, edits or deletes them through a form dialog. New
 * and edited events both go through one dialog. That dialog defines the type labels, the defaults
 * for blank numbers and the validation rules, and the event is saved only when the dialog returns
 * OK. Editing fills a new event with every field of the selected one, its Id included, and
 * deletion removes each selected event by Id. The rows are the event objects themselves, with no
 * view wrapper.
 */
using WelraFen.App.Ui;
using WelraFen.Core.Dominio;

namespace WelraFen.App.Telas;

public sealed class TelaEventos : TelaLista, ITelaFocavel
{
    public void Focar(string chave)
    {
        if (string.IsNullOrWhiteSpace(chave)) return;
        // The rows are the events themselves, so the match tests EventoCorporativo and compares
        // the ticker without regard to case.
        SelecionarGrade(o => o is EventoCorporativo e && e.Ticker.Equals(chave, StringComparison.OrdinalIgnoreCase));
    }

    public TelaEventos(Sessao s) : base(s, "Eventos corporativos",
        "Desdobramentos, grupamentos, bonificações, troca de código, incorporações e amortizações. " +
        "Aplicados na data \"ex\", antes dos negócios do dia.", true)
    {
    }

    public override void Atualizar()
    {
        if (G.Columns.Count == 0)
        {
            UiTheme.Col(G, "Data ex", "Data", "dd/MM/yyyy", 95);
            UiTheme.Col(G, "Tipo", "Tipo", null, 140);
            UiTheme.Col(G, "Ticker", "Ticker", null, 95);
            UiTheme.Col(G, "Destino", "TickerDestino", null, 95);
            UiTheme.Col(G, "Fator", "Fator", "N6", 100);
            UiTheme.Col(G, "Qtd ajuste", "QuantidadeAjuste", "N4", 100);
            UiTheme.Col(G, "Valor unit.", "ValorUnitario", "N6", 110);
            UiTheme.Col(G, "Descrição", "Descricao", null);
        }

        // Sorting by descending date puts the latest ex-date on top.
        G.DataSource = S.Carteira.Eventos().OrderByDescending(e => e.Data).ToList();
        Rodape.Text = "Fator: desdobramento 1→2 = 2 • grupamento 10→1 = 0,1 • " +
                      "bonificação de 10% = 0,1 (valor unit. = custo atribuído pela empresa). " +
                      "Qtd ajuste (importado da B3): delta de cotas direto, dispensa o fator.";
    }

    protected override bool Novo()
    {
        // A new event starts on today's date as a split, with its Id left at the default.
        var e = new EventoCorporativo { Data = DateTime.Today, Tipo = TipoEvento.Desdobramento };
        if (!Dialogo(e, "Novo evento")) return false;
        S.Carteira.SalvarEvento(e);
        return true;
    }

    protected override bool Editar(object item)
    {
        var o = (EventoCorporativo)item;
        // Every field is copied, Id included, so the dialog edits this copy and the selected row
        // stays as it was.
        var e = new EventoCorporativo
        {
            Id = o.Id,
            Tipo = o.Tipo,
            Data = o.Data,
            Ticker = o.Ticker,
            TickerDestino = o.TickerDestino,
            Fator = o.Fator,
            ValorUnitario = o.ValorUnitario,
            QuantidadeAjuste = o.QuantidadeAjuste,
            Descricao = o.Descricao
        };
        if (!Dialogo(e, "Editar evento")) return false;
        S.Carteira.SalvarEvento(e);
        return true;
    }

    private bool Dialogo(EventoCorporativo e, string titulo)
    {
        // Types without a custom label show their enum name. A blank Fator becomes 1 and a blank
        // unit value becomes 0, but the quantity adjustment stays nullable, so null means "use the
        // factor".
        using var d = new FormularioDialog(titulo, null)
            .Enum<TipoEvento>("Tipo", () => e.Tipo, v => e.Tipo = v,
                t => t switch
                {
                    TipoEvento.TrocaCodigo => "Troca de código",
                    TipoEvento.Conversao => "Incorporação / conversão",
                    TipoEvento.Bonificacao => "Bonificação",
                    TipoEvento.Amortizacao => "Amortização / restituição de capital",
                    _ => t.ToString()
                })
            .Data("Data ex", () => e.Data, v => e.Data = v.Value)
            .Texto("Ticker", () => e.Ticker, v => e.Ticker = v)
            .Texto("Ticker destino", () => e.TickerDestino, v => e.TickerDestino = v,
                 dica: "Troca de código / conversão / bonificação em outra classe.")
            .Decimal("Fator", () => e.Fator, v => e.Fator = v ?? 1, 8)
            .Decimal("Qtd ajuste (B3)", () => e.QuantidadeAjuste, v => e.QuantidadeAjuste = v, 6, true,
                 dica: "Delta de cotas informado pela B3 (desdobro/grupamento/bonificação). " +
                       "Em branco = usa o Fator acima.")
            .Decimal("Valor unitário", () => e.ValorUnitario, v => e.ValorUnitario = v ?? 0, 8,
                dica: "Bonificação: custo por ação atribuído. Amortização: valor por cota.")
            .Texto("Descrição", () => e.Descricao, v => e.Descricao = v);

        d.Validar = () =>
        {
            if (string.IsNullOrWhiteSpace(e.Ticker)) return "Informe o ticker.";
            // The factor must be positive unless a quantity adjustment is given or the type is a
            // code change or amortization. Because a blank factor becomes 1, only an explicit 0 or
            // a negative value triggers this. For example, a split with Fator 0 and no adjustment
            // is rejected.
            if (e.Fator <= 0 && e.QuantidadeAjuste == null &&
                e.Tipo is not (TipoEvento.TrocaCodigo or TipoEvento.Amortizacao))
                return "Informe o fator (ou a Qtd ajuste).";
            // The type pattern is checked first: a code change or conversion with a blank
            // destination ticker is rejected.
            if (e.Tipo is TipoEvento.TrocaCodigo or TipoEvento.Conversao &&
                string.IsNullOrWhiteSpace(e.TickerDestino))
                return "Informe o ticker de destino.";
            return null;
        };
        return d.ShowDialog(this) == DialogResult.OK;
    }

    protected override bool Excluir(List<object> itens)
    {
        // Each selected event is deleted by its Id, and the list always reports that it changed.
        foreach (var e in itens.Cast<EventoCorporativo>()) S.Carteira.ExcluirEvento(e.Id);
        return true;
    }
}
