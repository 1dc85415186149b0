namespace WelraFen.App.Ui;

/// <summary>Tema claro com barra lateral escura: cores, fontes e os atalhos de montagem das telas.</summary>
public static class UiTheme
{
    public static readonly Color Fundo = Color.FromArgb(243, 246, 250);
    public static readonly Color Texto = Color.FromArgb(15, 23, 42);
    public static readonly Color Sub = Color.FromArgb(100, 116, 139);
    public static readonly Color Borda = Color.FromArgb(203, 213, 225);
    public static readonly Color Primaria = Color.FromArgb(15, 61, 99);
    public static readonly Color Verde = Color.FromArgb(22, 128, 61);
    public static readonly Color Vermelho = Color.FromArgb(200, 38, 38);
    public static readonly Color Laranja = Color.FromArgb(217, 119, 6);
    public static readonly Color AmareloFundo = Color.FromArgb(254, 243, 199);
    public static readonly Color SidebarFundo = Color.FromArgb(15, 23, 42);
    public static readonly Color SidebarTexto = Color.FromArgb(203, 213, 225);

    public static readonly Font Base = new("Segoe UI", 9.75f);
    public static readonly Font Rotulo = new("Segoe UI", 8.5f);
    public static readonly Font Negrito = new("Segoe UI", 9.75f, FontStyle.Bold);
    public static readonly Font SubtituloFonte = new("Segoe UI", 10.5f);
    public static readonly Font NumeroGrande = new("Segoe UI", 18f, FontStyle.Bold);
    private static readonly Font TituloFonte = new("Segoe UI", 16f, FontStyle.Bold);

    /// <summary>Fundo, fonte e teclas do formulário; um diálogo abre no centro da janela dona, fora da barra de tarefas.</summary>
    public static void Preparar(Form f, bool dialogo = false)
    {
        f.BackColor = Fundo;
        f.Font = Base;
        f.ForeColor = Texto;
        f.KeyPreview = true;
        if (!dialogo) return;
        f.StartPosition = FormStartPosition.CenterParent;
        f.ShowInTaskbar = false;
        f.MinimizeBox = false;
    }

    /// <summary>Botão arredondado: o primário é preenchido com a cor; os demais são brancos com borda.</summary>
    public static BotaoArredondado Botao(string texto, bool primario = false, Color? cor = null)
    {
        var b = new BotaoArredondado { Text = texto };
        if (primario || cor is not null)
        {
            b.BackColor = cor ?? Primaria;
            b.ForeColor = Color.White;
        }
        return b;
    }

    /// <summary>Grade só de leitura (ou editável), de seleção por linha inteira e uma ou várias linhas.</summary>
    public static DataGridView Grade(bool listradas = false, bool ro = true, bool selecaoContinua = true)
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = ro, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = selecaoContinua, BorderStyle = BorderStyle.None, BackgroundColor = Color.White, GridColor = Color.FromArgb(226, 232, 240),
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, EnableHeadersVisualStyles = false, Font = Base,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 32,
        };
        g.RowTemplate.Height = 28;
        g.ColumnHeadersDefaultCellStyle.BackColor = Fundo;
        g.ColumnHeadersDefaultCellStyle.ForeColor = Sub;
        g.ColumnHeadersDefaultCellStyle.Font = Negrito;
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
        g.DefaultCellStyle.SelectionForeColor = Texto;
        g.DefaultCellStyle.ForeColor = Texto;
        if (listradas) g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
        return g;
    }

    /// <summary>Coluna ligada à propriedade; largura 0 ocupa o resto. Números com formato ficam à direita.</summary>
    public static DataGridViewTextBoxColumn Col(DataGridView g, string titulo, string propriedade, string? format = null, int width = 0, bool ordenavel = true)
    {
        var c = new DataGridViewTextBoxColumn
        {
            HeaderText = titulo, DataPropertyName = propriedade, Name = propriedade,
            SortMode = ordenavel ? DataGridViewColumnSortMode.Automatic : DataGridViewColumnSortMode.NotSortable,
        };
        if (format is not null)
        {
            c.DefaultCellStyle.Format = format;
            if (format.StartsWith("N") || format.StartsWith("C") || format.StartsWith("P"))
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        if (width > 0) { c.Width = width; c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None; }
        else c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        g.Columns.Add(c);
        return c;
    }

    /// <summary>Negativos em vermelho e positivos em verde nas colunas nomeadas.</summary>
    public static void ColorirSinal(DataGridView g, params string[] colunas)
    {
        g.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.CellStyle is null || !colunas.Contains(g.Columns[e.ColumnIndex].DataPropertyName)) return;
            if (e.Value is IConvertible v && v is not string && Convert.ToDecimal(v) is var d && d != 0)
                e.CellStyle.ForeColor = d < 0 ? Vermelho : Verde;
        };
    }

    /// <summary>Faixa do topo da tela: título, explicação e, abaixo, os botões de ação alinhados à direita.</summary>
    public static Control Cabecalho(string titulo, string sub, params Control[] acoes)
    {
        var painel = new Panel { Dock = DockStyle.Top, Height = acoes.Length > 0 ? 128 : 84, BackColor = Fundo, Padding = new Padding(0, 0, 0, 10) };
        painel.Controls.Add(new Label { Text = sub, Dock = DockStyle.Fill, ForeColor = Sub, Font = Base, UseMnemonic = false });
        if (acoes.Length > 0)
        {
            var linha = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Fundo };
            var botoes = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Fundo };
            botoes.Controls.AddRange(acoes);
            linha.Controls.Add(botoes);
            painel.Controls.Add(linha);
        }
        painel.Controls.Add(new Label { Text = titulo, Dock = DockStyle.Top, Height = 36, ForeColor = Texto, Font = TituloFonte, UseMnemonic = false });
        return painel;
    }

    /// <summary>Cartão branco de borda arredondada em volta do controle, ocupando o espaço livre.</summary>
    public static Control Cartao_(Control conteudo, Padding padding)
    {
        var p = new PainelArredondado { Dock = DockStyle.Fill, Padding = padding };
        conteudo.Dock = DockStyle.Fill;
        p.Controls.Add(conteudo);
        return p;
    }

    public static Label Titulo(string texto) => new() { Text = texto, AutoSize = true, Font = TituloFonte, ForeColor = Texto, Margin = new Padding(0, 4, 0, 4) };

    public static Label Sub_(string texto) => new() { Text = texto, AutoSize = true, Font = Base, ForeColor = Sub, Margin = new Padding(0, 0, 0, 8) };

    /// <summary>Logomarca "logo.png" ao lado do programa, se houver.</summary>
    public static Image? Logo()
    {
        var arq = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.png");
        return File.Exists(arq) ? Image.FromFile(arq) : null;
    }

    public static void Info(IWin32Window? dono, string mensagem) =>
        MessageBox.Show(dono, mensagem, "WelraFen Invest", MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Erro(IWin32Window? dono, string mensagem) =>
        MessageBox.Show(dono, mensagem, "WelraFen Invest", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    public static bool Confirmar(IWin32Window? dono, string mensagem) =>
        MessageBox.Show(dono, mensagem, "WelraFen Invest", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
}
