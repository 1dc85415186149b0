/*
 * Startup window that lists portfolio files and returns the user's choice to the caller. On load
 * it gathers the recent paths from the session plus every *.hirpf file in the portfolios folder,
 * opens each to read its name and CPF, and shows them in an owner-drawn list. Opening a row,
 * creating a new portfolio or browsing for a file sets Escolhida to a path, sets DialogResult to
 * OK and closes the form. CpfValido checks the two CPF check digits and is public for reuse.
 */
using WelraFen.App.Ui;
using WelraFen.Core.Dados;
using WelraFen.Core.Relatorios;

namespace WelraFen.App.Forms;

/// <summary>"Uma carteira por CPF": tela inicial do WelraFen Invest.</summary>
public sealed class CarteirasForm : Form
{
    public string? Escolhida { get; private set; }
    private readonly ListBox _lista = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11f), IntegralHeight = false, ItemHeight = 34, DrawMode = DrawMode.OwnerDrawFixed };

    public CarteirasForm()
    {
        Text = "WelraFen Invest — Carteiras";
        UiTheme.Preparar(this);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(720, 540);
        MinimumSize = new Size(560, 440);
        Padding = new Padding(24);

        var topo = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = UiTheme.Fundo, Padding = new Padding(0, 0, 0, 8) };
        if (UiTheme.Logo() is { } logo)
        {
            topo.Controls.Add(new PictureBox { Width = 600, Height = 190, SizeMode = PictureBoxSizeMode.Zoom, Image = logo, Margin = new Padding(0, 4, 0, 6) });
        }
        else
        {
            topo.Controls.Add(UiTheme.Titulo("WelraFen Invest"));
        }
        topo.Controls.Add(UiTheme.Sub_("Imposto de renda de bolsa de valores. Escolha a carteira (uma por CPF) — Enter abre."));

        var abrir = UiTheme.Botao("Abrir  (Enter)");
        var nova = UiTheme.Botao("Nova carteira  (Ctrl+N)", primario: false);
        var procurar = UiTheme.Botao("Procurar arquivo...", primario: false);
        abrir.Click += (_, _) => Abrir();
        nova.Click += (_, _) => Nova();
        procurar.Click += (_, _) => Procurar();
        var botoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(0, 12, 0, 0), BackColor = UiTheme.Fundo };
        botoes.Controls.AddRange(new Control[] { abrir, nova, procurar });

        _lista.DrawItem += (_, e) =>
        {
            // An index of -1 can arrive when the list is empty, so nothing is drawn.
            if (e.Index < 0) return;
            var it = (Item)_lista.Items[e.Index];
            using var fundo = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(219, 234, 254) : Color.White);
            e.Graphics.FillRectangle(fundo, e.Bounds);
            TextRenderer.DrawText(e.Graphics, it.Nome, UiTheme.Negrito, new Point(e.Bounds.X + 12, e.Bounds.Y + 3), UiTheme.Texto);
            TextRenderer.DrawText(e.Graphics, "CPF " + Pdfs.Cpf(it.Cpf) + "   •   " + it.Caminho, UiTheme.Rotulo, new Point(e.Bounds.X + 12, e.Bounds.Y + 19), UiTheme.Sub);
        };
        _lista.DoubleClick += (_, _) => Abrir();
        _lista.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Abrir(); } };
        KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.N) { e.Handled = true; Nova(); } };

        // The Fill-docked list is added first so that the bottom and top panels added after it
        // claim their edges before it fills the remaining space.
        Controls.Add(UiTheme.Cartao_(_lista, new Padding(6)));
        Controls.Add(botoes);
        Controls.Add(topo);

        Load += (_, _) =>
        {
            Carregar();
            // Focus goes to the list so that Enter opens the preselected first row at once.
            _lista.Focus();
        };
    }

    private void Carregar()
    {
        _lista.Items.Clear();
        // Recent paths come first, and the case-insensitive Distinct keeps one entry when the same
        // file is also found in the folder.
        var arquivos = Sessao.Recentes().Concat(Directory.GetFiles(Caminhos.Carteiras, "*.hirpf")).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var a in arquivos)
        {
            // Files that fail to open are skipped silently. The portfolio is disposed as soon as
            // its name and CPF are copied.
            try
            {
                using var c = Carteira.Abrir(a);
                _lista.Items.Add(new Item(a, c.Nome, c.Cpf));
            }
            catch
            {
            }
        }
        if (_lista.Items.Count > 0)
        {
            _lista.SelectedIndex = 0;
        }
    }

    private void Abrir()
    {
        // With nothing selected, including an empty list, Enter, double-click and the Abrir button
        // fall through to creating a portfolio.
        if (_lista.SelectedItem is not Item sel)
        {
            Nova();
            return;
        }
        Escolhida = sel.Caminho;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Nova()
    {
        var nome = "";
        var cpf = "";
        using var d = new FormularioDialog("Nova carteira", "Uma carteira por investidor (CPF). Os dados ficam em C:\\WelraFen\\carteiras.")
            .Texto("Nome do investidor", () => nome, v => nome = v)
            .Texto("CPF", () => cpf, v => cpf = v, dica: "Também é usado para abrir notas em PDF protegidas por senha.");
        // Only digits are checked, so punctuation in the typed CPF is accepted. The name needs at
        // least three characters.
        d.Validar = () => nome.Length < 3 ? "Informe o nome." : !CpfValido(new string(cpf.Where(char.IsDigit).ToArray())) ? "CPF inválido." : null;
        if (d.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The file name is the sanitised name plus the first three CPF digits. For example, "Ana
        // Souza" with CPF 111.444.777-35 gives Ana_Souza_111.hirpf, so the same name and prefix
        // collide and are caught below.
        var arq = Path.Combine(Caminhos.Carteiras, Seguro(nome) + "_" + new string(cpf.Where(char.IsDigit).ToArray())[..3] + ".hirpf");
        if (File.Exists(arq))
        {
            UiTheme.Erro(this, "Já existe uma carteira com esse nome/CPF.");
            return;
        }
        // The portfolio is created and its handle released at once. Only the path is handed back.
        using (Carteira.Criar(arq, nome, cpf)) { }
        Escolhida = arq;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Procurar()
    {
        using var dlg = new OpenFileDialog { Filter = "Carteira WelraFen Invest|*.hirpf", InitialDirectory = Caminhos.Carteiras };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        Escolhida = dlg.FileName;
        DialogResult = DialogResult.OK;
        Close();
    }

    private static string Seguro(string s) => string.Concat(s.Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');

    public static bool CpfValido(string d)
    {
        // Repeated-digit strings such as 11111111111 are rejected explicitly.
        if (d.Length != 11 || d.Distinct().Count() == 1)
        {
            return false;
        }
        // Dv weights the first n digits from n+1 down to 2 and takes (sum·10) mod 11, with 10
        // mapping to 0. For 111444777 the sum is 162 and 1620 mod 11 gives 3. The ten digits
        // 1114447773 then give 216 → 4, so 11144477734 is valid.
        int Dv(int n)
        {
            var s = 0;
            for (var i = 0; i < n; i++)
            {
                s += (d[i] - '0') * (n + 1 - i);
            }
            var r = s * 10 % 11;
            return r == 10 ? 0 : r;
        }
        return Dv(9) == d[9] - '0' && Dv(10) == d[10] - '0';
    }

    private sealed record Item(string Caminho, string Nome, string Cpf)
    {
        public override string ToString() => Nome;
    }
}
