using System.Windows.Forms;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using WelraFen.App.Ui;

namespace WelraFen.App.Telas;

/// <summary>
/// O que o cálculo encontrou e merece conferência. É aqui que o escritório ganha
/// volume: em vez de olhar cada operação, abre-se esta tela e resolve-se o que está
/// sem tipo, sem corretagem, com vencimento do mini-índice não classificado, etc.
/// </summary>
public sealed class TelaPendencias : TelaLista
{
    private readonly Action<string, string?> _ir;

    public TelaPendencias(Sessao s, Action<string, string?> ir)
        : base(s, "Pendências e avisos", "O que o cálculo encontrou e merece conferência. Duplo-clique leva até onde se resolve. Itens em vermelho podem alterar o imposto.", false)
    {
        _ir = ir;
        // Paints rows of serious warnings red; header cells (RowIndex below zero) and missing
        // styles are skipped.
        G.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.CellStyle == null) return;
            if (G.Rows[e.RowIndex].DataBoundItem is Aviso a && a.Grave)
                e.CellStyle.ForeColor = UiTheme.Vermelho;
        };
        // Double-click on the header row is ignored so only a data row opens its destination.
        G.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Resolver(); };
        Menu.Item("Ir resolver", "\uE8A7", Resolver, true);
    }

    /// <summary>Leva o aviso selecionado até a tela onde ele se resolve.</summary>
    private void Resolver()
    {
        // Does nothing when no row is selected or the row is not a warning.
        if (G.CurrentRow?.DataBoundItem is not Aviso a) return;
        var (aba, ticker) = Rota(a);
        if (aba == null) { UiTheme.Info(this, "Este aviso é só informativo — não há uma tela específica para resolver."); return; }
        _ir(aba, ticker);
    }

    /// <summary>
    /// Cada aviso leva à aba onde o problema se resolve — sem isso a tela de pendências
    /// seria um beco: diz que falta o tipo, mas só oferece uma lista pra rolar.
    /// </summary>
    private static (string? aba, string? ticker) Rota(Aviso a)
    {
        // Routing matches lowercase keywords in the message text, so rewording a warning can
        // change its destination; rules are checked in order and the first match wins.
        string m = (a.Mensagem ?? "").ToLowerInvariant();
        string? t = string.IsNullOrWhiteSpace(a.Ticker) ? null : a.Ticker;
        if (m.Contains("classifique") || m.Contains("tipo do ativo") || m.Contains("em ativos") || m.Contains("vencimento"))
            return ("ativos", t);
        // Accented and unaccented spellings are both listed so either form of the message matches.
        if (m.Contains("evento") || m.Contains("subscri") || m.Contains("cisão")
            || m.Contains("cisao") || m.Contains("incorpora") || m.Contains("lançar à mão")
            || m.Contains("lancar a mao"))
            return ("eventos", t);
        // Tax and income tabs are opened without a ticker filter.
        if (m.Contains("darf") || m.Contains("imposto")) return ("imposto", null);
        if (m.Contains("provento") || m.Contains("dividendo") || m.Contains("rendimento"))
            return ("proventos", null);
        // Sem regra própria: o mais próximo é ver as operações do ativo.
        if (t != null) return ("operacoes", t);
        // No keyword and no ticker means the warning is informational only.
        return (null, null);
    }

    public override void Atualizar()
    {
        if (G.Columns.Count == 0)
        {
            UiTheme.Col(G, "Data", "Data", "dd/MM/yyyy", 100);
            UiTheme.Col(G, "Ativo", "Ticker", null, 100);
            UiTheme.Col(G, "Mensagem", "Mensagem", null, 0);
        }
        // Serious warnings come first, then each group runs oldest to newest.
        var lista = S.Motor.Avisos.OrderByDescending(a => a.Grave).ThenBy(a => a.Data).ToList();
        G.DataSource = lista;
        Rodape.Text = $"{lista.Count(a => a.Grave)} importante(s) • {lista.Count(a => !a.Grave)} informativo(s)";
    }
}
