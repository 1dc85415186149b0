/*
 * Base list screen: a grid inside a card, a footer label, a header with action buttons and a
 * context menu over the grid. With crud on, buttons, keys, double-click and menu items all lead to
 * the virtual Novo, Editar and Excluir hooks. When a hook returns true, Mudou reloads through the
 * derived Atualizar.
 */
using System.Windows.Forms;
using WelraFen.App.Ui;
using WelraFen.Core.Dominio;
using static WelraFen.App.Ui.UiTheme;

namespace WelraFen.App.Telas;

/// <summary>Grade rolável com cabeçalho de ações e menu de contexto. Atalhos: Ins novo · Enter editar · Del excluir.</summary>
public abstract class TelaLista : UserControl, ITela
{
    /// <summary>
    /// Session shared with derived screens; Mudou invalidates it after each accepted change.
    /// </summary>
    protected readonly Sessao S;
    protected readonly DataGridView G = Grade(true);
    protected readonly Label Rodape = new() { Dock = DockStyle.Bottom, Height = 28, ForeColor = Sub, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    protected readonly MenuContexto Menu;
    private readonly bool _crud;

    /// <summary>
    /// Extras go into the header before the built-in buttons. PermiteNovo is read here, during base
    /// construction, so an override must not depend on values set in the derived constructor body.
    /// </summary>
    protected TelaLista(Sessao s, string titulo, string sub, bool crud = true, params Control[] extras)
    {
        S = s;
        _crud = crud;
        BackColor = Fundo;

        var acoes = new List<Control>(extras);
        if (crud)
        {
            var excluir = Botao("Excluir  (Del)", false);
            var editar = Botao("Editar  (Enter)", false);
            excluir.Click += (_, _) => ExcluirSel();
            editar.Click += (_, _) => EditarSel();
            acoes.Add(excluir);
            acoes.Add(editar);
            if (PermiteNovo)
            {
                var novo = Botao("Novo  (Ins)", true);
                novo.Click += (_, _) => { if (Novo()) { Mudou(); } };
                acoes.Add(novo);
            }
        }
        G.KeyDown += (_, e) =>
        {
            // Each key is handled only when crud is true; every other key is left to the grid.
            if (crud && e.KeyCode == Keys.Insert && PermiteNovo) { e.Handled = true; if (Novo()) { Mudou(); } }
            else if (crud && e.KeyCode == Keys.Enter) { e.Handled = true; EditarSel(); }
            else if (crud && e.KeyCode == Keys.Delete) { e.Handled = true; ExcluirSel(); }
        };
        // A header double-click has RowIndex -1 and is ignored.
        if (crud) { G.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { EditarSel(); } }; }

        Controls.Add(Cartao_(G, new Padding(4)));
        Controls.Add(Rodape);
        Controls.Add(Cabecalho(titulo, sub, [.. acoes]));

        Menu = MenuContexto.ParaGrade(G);
        if (crud)
        {
            if (PermiteNovo)
            {
                Menu.Item("Novo", "\uE710", () => { if (Novo()) { Mudou(); } }, true);
            }
            _miEditar = Menu.Item("Editar", "\uE70F", EditarSel, false);
            _miExcluir = Menu.Item("Excluir", "\uE74D", ExcluirSel, false);
        }
        // Derived screens add their own items after the built-in ones, whether crud is on or off.
        AdicionarItensMenu(Menu);
        Menu.Opening += (_, _) =>
        {
            // Edit is enabled only when the current row is bound to an item. Delete also needs at
            // least one selected row. AtualizarMenu lets derived items follow the same state.
            var temLinha = G.CurrentRow?.DataBoundItem != null;
            if (_miEditar is not null) { _miEditar.Enabled = temLinha; }
            if (_miExcluir is not null) { _miExcluir.Enabled = temLinha && G.SelectedRows.Count > 0; }
            AtualizarMenu(temLinha);
        };
    }

    protected virtual bool PermiteNovo => true;
    protected virtual bool Novo() { return false; }
    protected virtual bool Editar(object item) { return false; }
    protected virtual bool Excluir(List<object> itens) { return false; }
    protected virtual void AdicionarItensMenu(MenuContexto m) { }
    protected virtual void AtualizarMenu(bool temLinha) { }

    private void EditarSel()
    {
        var item = G.CurrentRow?.DataBoundItem;
        if (item is not null && Editar(item)) { Mudou(); }
    }

    private void ExcluirSel()
    {
        // Rows without a bound item are dropped. If none remain, no confirmation is shown and
        // nothing is deleted.
        var itens = G.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).Where(x => x is not null).ToList();
        if (itens.Count == 0) { return; }
        if (!Confirmar(this, $"Excluir {itens.Count} registro(s)?")) { return; }
        if (Excluir(itens)) { Mudou(); }
    }

    protected void Mudou()
    {
        S.Invalidar();
        // The row index is taken before the reload and then clamped to the new last row. With pos
        // 7 and 5 rows left, the cursor lands on row 4, in its first visible cell.
        var pos = G.CurrentRow?.Index ?? 0;
        Atualizar();
        if (G.Rows.Count > 0) { G.CurrentCell = G.Rows[Math.Min(pos, G.Rows.Count - 1)].Cells.Cast<DataGridViewCell>().First(c => c.Visible); }
    }

    /// <summary>
    /// Pairs each TipoAtivo value with its Nome() text as combo items for FormularioDialog fields.
    /// </summary>
    protected static IEnumerable<object> TiposAtivo()
    {
        return Enum.GetValues<Core.Dominio.TipoAtivo>().Select(t => (object)new FormularioDialog.ItemCombo(t, t.Nome()));
    }

    /// <summary>Selecciona e rola até a primeira linha que satisfaz o filtro.</summary>
    protected void SelecionarGrade(Func<object, bool> condicao)
    {
        // Stops at the first match. If nothing matches, selection and scroll stay unchanged.
        foreach (DataGridViewRow r in G.Rows)
        {
            var it = r.DataBoundItem;
            if (it is null || !condicao(it)) { continue; }
            G.ClearSelection();
            r.Selected = true;
            var cel = r.Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible);
            if (cel is not null) { G.CurrentCell = cel; }
            // Scrolls until the matched row is the top displayed row.
            if (r.Index >= 0) { G.FirstDisplayedScrollingRowIndex = r.Index; }
            return;
        }
    }

    public abstract void Atualizar();

    private System.Windows.Forms.ToolStripMenuItem? _miEditar;
    private System.Windows.Forms.ToolStripMenuItem? _miExcluir;
}
