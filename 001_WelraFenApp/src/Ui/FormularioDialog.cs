/*
 * Builds a modal dialog from a chain of field calls, where each field is a record holding the get
 * and set delegates for one value of a bound object. OnLoad creates one control per field in a
 * two-column table, and each field's Carregar reads its current value into that control and
 * remembers it. Salvar runs each field's Aplicar in order and then the optional Validar check.
 * When either one fails, it writes the remembered values back through Restaurar and shows the
 * error. Enter moves to the next field and saves on the last one, Ctrl+S saves from anywhere, and
 * Esc cancels.
 */
using System.Globalization;

namespace WelraFen.App.Ui;

/// <summary>Formulário auto-descritivo do padrão visual: um rótulo (texto explicativo) e um campo por linha, com tipo e dica claros. Valida antes de fechar; Ctrl+S salva, Esc cancela, Enter avança entre campos.</summary>
public sealed class FormularioDialog : Form
{
    /// <summary>
    /// Used only as the window caption, which the constructor sets.
    /// </summary>
    private readonly string _titulo;
    /// <summary>
    /// When not null, this text is shown as a label above the fields that spans both columns.
    /// </summary>
    private readonly string? _explicacao;
    /// <summary>
    /// The order of this list sets the on-screen row order, the Enter navigation order and the
    /// order in which Salvar applies the fields.
    /// </summary>
    private readonly List<Campo> _campos = [];

    /// <summary>Validação opcional sobre a tela (ex.: duplicidade) — retorna mensagem ou null.</summary>
    public Func<string?>? Validar { get; set; }

    /// <summary>
    /// Only configures the window; fields are added afterwards through the chained methods, and
    /// controls are built in OnLoad, so fields must be added before the dialog is shown.
    /// </summary>
    public FormularioDialog(string titulo, string? explicacao = null)
    {
        _titulo = titulo;
        _explicacao = explicacao;
        Text = titulo;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        UiTheme.Preparar(this, dialogo: true);
    }

    // ----------------- Montagem dos campos -----------------

    public FormularioDialog Texto(string rotulo, Func<string?> get, Action<string> set,
        bool maiusculas = false, string? dica = null)
    { _campos.Add(new CampoTexto(rotulo, get, set, maiusculas, dica)); return this; }

    /// <summary>Campo de texto com sugestões autocompletáveis (ComboBox digitável, estilo Excel).</summary>
    public FormularioDialog TextoCombo(string rotulo, IEnumerable<string> sugestoes,
        Func<string?> get, Action<string> set, bool maiusculas = false, string? dica = null)
    { _campos.Add(new CampoTextoCombo(rotulo, sugestoes.ToArray(), get, set, maiusculas, dica)); return this; }

    /// <summary>
    /// Casas sets the number of decimals shown when the value is loaded; parsing on save accepts
    /// any number of decimals.
    /// </summary>
    public FormularioDialog Decimal(string rotulo, Func<decimal?> get, Action<decimal?> set,
        int casas = 2, bool opcional = false, string? dica = null)
    { _campos.Add(new CampoDecimal(rotulo, get, set, casas, opcional, dica)); return this; }

    public FormularioDialog Data(string rotulo, Func<DateTime?> get, Action<DateTime?> set,
        bool opcional = false, string? dica = null)
    { _campos.Add(new CampoData(rotulo, get, set, opcional, dica)); return this; }

    /// <summary>
    /// Items are copied into an array, so later changes to the source sequence do not affect the
    /// combo.
    /// </summary>
    public FormularioDialog Combo(string rotulo, IEnumerable<object> itens, Func<object?> get, Action<object?> set, string? dica = null)
    { _campos.Add(new CampoCombo(rotulo, itens.ToArray(), get, set, dica)); return this; }

    /// <summary>Combo tipado sobre enum com descrição legível (nome → texto).</summary>
    public FormularioDialog Enum<T>(string rotulo, Func<T> get, Action<T> set, Func<T, string>? nome = null, string? dica = null)
        where T : struct, System.Enum
        => Combo(rotulo, System.Enum.GetValues<T>().Select(v => (object)new ItemCombo(v, nome?.Invoke(v) ?? v.ToString())),
            () => get(), v => set((T)v!), dica);

    /// <summary>
    /// Pairs a stored value with its display text; the combo shows the item through ToString, and
    /// Aplicar passes only Valor to the setter.
    /// </summary>
    public sealed record ItemCombo(object Valor, string Texto)
    {
        public override string ToString() => Texto;
    }

    // ----------------- Campos -----------------

    private abstract record Campo(string Rotulo, string? Dica)
    {
        /// <summary>
        /// Assigned in OnLoad before Carregar is called, so Carregar, Aplicar and Focar all depend
        /// on OnLoad having run.
        /// </summary>
        public Control Controle = null!;
        /// <summary>
        /// Decides in OnLoad whether a ComboArredondado or a CaixaArredondada is created, which the
        /// casts in the derived Carregar and Aplicar rely on.
        /// </summary>
        public virtual bool UsaCombo => false;
        public abstract void Carregar();
        public abstract string? Aplicar();   // valida e aplica ao objeto; mensagem de erro ou null
        /// <summary>Writes back, through Set, the value Carregar read, undoing an Aplicar.</summary>
        public abstract void Restaurar();
    }

    private sealed record CampoTexto(string Rotulo, Func<string?> Get, Action<string> Set, bool Maiusculas, string? Dica)
        : Campo(Rotulo, Dica)
    {
        private string? _lido;
        /// <summary>
        /// The value read is kept in _lido for Restaurar, and a null value shows as an empty box.
        /// </summary>
        public override void Carregar() => ((CaixaArredondada)Controle).Text = (_lido = Get()) ?? "";
        public override string? Aplicar()
        {
            // Surrounding spaces are removed before the value is stored, and an empty box is
            // stored as an empty string, never as null.
            var v = ((CaixaArredondada)Controle).Text.Trim();
            Set(Maiusculas ? v.ToUpperInvariant() : v);
            return null;
        }
        public override void Restaurar() => Set(_lido!);
    }

    /// <summary>
    /// Shared by the decimal and date fields so that display and parsing use the same culture:
    /// comma as decimal separator, dot as group separator.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    private sealed record CampoDecimal(string Rotulo, Func<decimal?> Get, Action<decimal?> Set,
        int Casas, bool Opcional, string? Dica) : Campo(Rotulo, Dica)
    {
        private decimal? _lido;
        public override void Carregar()
            => ((CaixaArredondada)Controle).Text = (_lido = Get()) is decimal d ? d.ToString("N" + Casas, Br) : "";
        public override void Restaurar() => Set(_lido);
        public override string? Aplicar()
        {
            var texto = ((CaixaArredondada)Controle).Text.Trim();
            if (texto == "")
            {
                if (Opcional) { Set(null); return null; }
                return $"Informe {Rotulo}.";
            }
            // NumberStyles.Number accepts group separators, so "1.234,50" parses back to 1234.50,
            // while "12,3,4" is rejected.
            if (!decimal.TryParse(texto, NumberStyles.Number, Br, out var v))
                return $"{Rotulo}: número inválido.";
            Set(v);
            return null;
        }
    }

    private sealed record CampoData(string Rotulo, Func<DateTime?> Get, Action<DateTime?> Set,
        bool Opcional, string? Dica) : Campo(Rotulo, Dica)
    {
        private DateTime? _lido;
        /// <summary>
        /// The format uses fixed day, month and year digits, so the text loaded here can be parsed
        /// back by the first pattern in Aplicar.
        /// </summary>
        public override void Carregar()
            => ((CaixaArredondada)Controle).Text = (_lido = Get()) is DateTime d ? d.ToString("dd/MM/yyyy") : "";
        public override void Restaurar() => Set(_lido);
        public override string? Aplicar()
        {
            var texto = ((CaixaArredondada)Controle).Text.Trim();
            if (texto == "")
            {
                if (Opcional) { Set(null); return null; }
                return $"Informe {Rotulo}.";
            }
            // Aceita também só dígitos, ex.: "07122025"
            var soDigitos = new string(texto.Where(char.IsDigit).ToArray());
            // Any text with exactly eight digits and no slash is rewritten as day/month/year:
            // "07-12-2025" becomes "07/12/2025", but "7122025" is left as it is and fails to
            // parse.
            if (soDigitos.Length == 8 && !texto.Contains('/'))
                texto = soDigitos[..2] + "/" + soDigitos.Substring(2, 2) + "/" + soDigitos[4..];
            // Two-digit years are accepted only in the dd/MM/yy form, as in "07/12/25", and the
            // date has no time part.
            if (!DateTime.TryParseExact(texto, ["dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy"], Br,
                DateTimeStyles.None, out var v))
                return $"{Rotulo}: data inválida (dd/mm/aaaa).";
            Set(v);
            return null;
        }
    }

    private sealed record CampoTextoCombo(string Rotulo, string[] Sugestoes, Func<string?> Get, Action<string> Set,
        bool Maiusculas, string? Dica) : Campo(Rotulo, Dica)
    {
        private string? _lido;
        public override bool UsaCombo => true;
        public override void Carregar()
        {
            var c = (ComboArredondado)Controle;
            // The editable DropDown style lets the user type text that is not in the suggestion
            // list, and Aplicar reads that typed text.
            c.Combo.DropDownStyle = ComboBoxStyle.DropDown;
            c.Combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            c.Combo.AutoCompleteSource = AutoCompleteSource.ListItems;
            c.Items.Clear();
            c.Items.AddRange(Sugestoes.Cast<object>().ToArray());
            // The text is set after the items are added, so a loaded value is shown even when it
            // matches none of the suggestions.
            c.Combo.Text = (_lido = Get()) ?? "";
        }
        public override void Restaurar() => Set(_lido!);
        public override string? Aplicar()
        {
            var v = ((ComboArredondado)Controle).Combo.Text.Trim();
            Set(Maiusculas ? v.ToUpperInvariant() : v);
            return null;
        }
    }

    private sealed record CampoCombo(string Rotulo, object[] Itens, Func<object?> Get, Action<object?> Set, string? Dica)
        : Campo(Rotulo, Dica)
    {
        private object? _lido;
        public override bool UsaCombo => true;
        public override void Carregar()
        {
            var c = (ComboArredondado)Controle;
            c.Items.Clear();
            c.Items.AddRange(Itens);
            // Keeps the value exactly as Get returned it, so Restaurar writes back the original
            // value even when it matches no item.
            var cur = _lido = Get();
            // A stored value matches either an item itself or the Valor of an ItemCombo, which is
            // how enum values from the Enum method find their entry.
            c.SelectedIndex = cur == null ? (Itens.Length > 0 ? 0 : -1)
                : Array.FindIndex(Itens, i => Equals(i, cur) || Equals((i as ItemCombo)?.Valor, cur));
            // When the value matches no item, the first item is selected, so saving without a
            // change writes that first item and not the unmatched value.
            if (c.SelectedIndex < 0 && Itens.Length > 0) c.SelectedIndex = 0;
        }
        public override string? Aplicar()
        {
            var sel = ((ComboArredondado)Controle).SelectedItem;
            // With no items, SelectedItem is null and null is passed to the setter.
            Set(sel is ItemCombo ic ? ic.Valor : sel);
            return null;
        }
        public override void Restaurar() => Set(_lido);
    }

    // ----------------- Montagem e ciclo de vida -----------------

    protected override void OnLoad(EventArgs e)
    {
        Padding = new Padding(22, 18, 22, 14);

        var tabela = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2,
            BackColor = UiTheme.Fundo
        };
        // The two column widths add up to 470, the MaximumSize width of the explanation label, so
        // the wrapped text fits exactly across both columns.
        tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));

        if (_explicacao is not null)
        {
            var ex = new Label
            {
                Text = _explicacao, AutoSize = true, MaximumSize = new Size(470, 0),
                ForeColor = UiTheme.Sub, Margin = new Padding(0, 0, 0, 14)
            };
            tabela.Controls.Add(ex, 0, 0);
            tabela.SetColumnSpan(ex, 2);
        }

        // Controls are added in order to a two-column table, so every field fills one row as a
        // label and its control, and a hint adds one more row.
        foreach (var c in _campos)
        {
            var lbl = new Label
            {
                Text = c.Rotulo, AutoSize = true, Anchor = AnchorStyles.Left,
                ForeColor = UiTheme.Texto, Margin = new Padding(0, 11, 8, 4)
            };

            // Campos editáveis usam a caixa arredondada (ou o combo arredondado);
            // a dica vive abaixo do campo.
            Control controle;
            if (!c.UsaCombo)
            {
                controle = new CaixaArredondada(false) { Width = 320, Height = 38 };
            }
            else
            {
                controle = new ComboArredondado { Width = 320, Height = 38 };
            }
            c.Controle = controle;
            c.Controle.Margin = new Padding(0, 3, 0, 3);
            // Carregar runs only after the control exists and has been assigned, because it casts
            // Controle.
            c.Carregar();

            tabela.Controls.Add(lbl);
            tabela.Controls.Add(c.Controle);
            if (c.Dica is not null)
            {
                var dica = new Label
                {
                    Text = c.Dica, AutoSize = true, MaximumSize = new Size(320, 0),
                    ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo,
                    Margin = new Padding(0, 0, 0, 8)
                };
                // Espaçador vazio na coluna do rótulo; a dica fica na coluna do campo
                tabela.Controls.Add(new Label { AutoSize = true, Width = 0, Margin = Padding.Empty });
                // With the empty spacer added first, the hint falls into the second column under
                // its field rather than under the label.
                tabela.Controls.Add(dica);
            }
        }

        var botoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 14, 0, 0),
            BackColor = UiTheme.Fundo
        };
        var salvar = UiTheme.Botao("Salvar  (Ctrl+S)", primario: true);
        var cancelar = UiTheme.Botao("Cancelar  (Esc)", primario: false);
        salvar.Click += (_, _) => Salvar();
        // This handler is also the form's CancelButton, so Esc closes the dialog with Cancel
        // without calling Salvar, which leaves the bound objects untouched.
        cancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        botoes.Controls.Add(salvar);
        botoes.Controls.Add(cancelar);

        CancelButton = cancelar;
        Controls.Add(tabela);
        Controls.Add(botoes);

        // Janela do tamanho exato do conteúdo + padding, nas duas dimensões.
        var largura = Math.Max(tabela.PreferredSize.Width, botoes.PreferredSize.Width) + Padding.Horizontal;
        var altura = tabela.PreferredSize.Height + botoes.PreferredSize.Height + Padding.Vertical;
        ClientSize = new Size(largura, altura);
        // MinimumSize is an outer size, so the border and title bar thickness (Width minus
        // ClientSize.Width, and the same for height) is added to the content size.
        MinimumSize = new Size(largura + (Width - ClientSize.Width), altura + (Height - ClientSize.Height));

        // Ctrl+S salva de qualquer campo; Enter avança para o próximo campo (padrão Excel)
        KeyDown += (_, k) =>
        {
            if (k.Control && k.KeyCode == Keys.S) { k.Handled = true; k.SuppressKeyPress = true; Salvar(); return; }
            if (k.KeyCode == Keys.Enter)
            {
                // While a combo's list is open, Enter is left to the combo so it can confirm the
                // highlighted item.
                if (ActiveControl is ComboBox cb && cb.DroppedDown) return;
                k.Handled = true; k.SuppressKeyPress = true;
                // ContainsFocus also covers the inner editor of the rounded controls; when no
                // field has focus, idx is -1 and Enter saves.
                int idx = _campos.FindIndex(c => c.Controle.ContainsFocus);
                if (idx >= 0 && idx < _campos.Count - 1) { Focar(_campos[idx + 1]); return; }
                // Enter on the last field saves the form.
                Salvar();
            }
        };
        base.OnLoad(e);
        // The focus call is posted with BeginInvoke and runs only after loading is done, so it is
        // not overridden by the form's initial focus.
        if (_campos.Count > 0) BeginInvoke(() => Focar(_campos[0]));
    }

    private static void Focar(Campo c)
    {
        if (c.Controle is CaixaArredondada cx) { cx.Campo.Focus(); cx.Campo.SelectAll(); }
        else if (c.Controle is ComboArredondado comboA)
        {
            comboA.Combo.Focus();
            // A fixed-list combo has no text to select, so it only gets focus.
            if (comboA.Combo.DropDownStyle == ComboBoxStyle.DropDown) comboA.Combo.SelectAll();
        }
    }

    private void Salvar()
    {
        // Fields are applied in order and stop at the first error; the fields already written
        // through Set then get back the values they were loaded with, so a failed save (and a
        // cancel after it) leaves the bound objects as they were.
        foreach (var c in _campos)
        {
            var erro = c.Aplicar();
            // The failing field is the stop point for Restaurar and is not restored; only the
            // decimal and date fields return errors, and they return before calling Set.
            if (erro is not null) { Restaurar(c); UiTheme.Erro(this, erro); Focar(c); return; }
        }
        var validacao = Validar?.Invoke();
        // When the cross-field check fails, every field was already applied, and null matches no
        // field, so all of them are restored.
        if (validacao is not null) { Restaurar(null); UiTheme.Erro(this, validacao); return; }
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Restaurar(Campo? ate)
    {
        // Restores every field that comes before ate in list order, which means all of them when
        // ate is null or is not in the list.
        foreach (var c in _campos.TakeWhile(c => !ReferenceEquals(c, ate))) c.Restaurar();
    }
}
