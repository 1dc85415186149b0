using WelraFen.App.Licenca;
using WelraFen.App.Telas;
using WelraFen.App.Ui;
using WelraFen.Core.Calculo;

namespace WelraFen.App.Forms;

/// <summary>Janela principal: barra lateral com as telas da carteira aberta, teclas de função e aviso de DARF.</summary>
public sealed class JanelaPrincipal : Form
{
    private readonly Sessao _s;
    private readonly LicencaManager _lic;
    private readonly Panel _conteudo = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 18, 24, 18) };
    private readonly FlowLayoutPanel _menu = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = UiTheme.SidebarFundo, Padding = new Padding(10, 4, 10, 4) };
    private readonly Dictionary<string, Control> _telas = new();
    private readonly Dictionary<string, Button> _botoes = new();
    private readonly (string Chave, string Nome, Keys Tecla, Func<Control> Criar)[] _itens;

    private static readonly System.Reflection.MethodInfo TeclaNaTela =
        typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    /// <summary>Chave da tela à mostra.</summary>
    public string? Atual { get; private set; }

    public JanelaPrincipal(Sessao s, LicencaManager lic)
    {
        _s = s; _lic = lic;
        Text = "WelraFen Invest — " + s.Carteira.Nome;
        UiTheme.Preparar(this);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1360, 860);
        MinimumSize = new Size(1000, 640);

        _itens =
        [
            ("painel", "Painel", Keys.None, () => new TelaPainel(_s, k => Mostrar(k))),
            ("importar", "Importar notas", Keys.F2, () => new TelaImportar(_s)),
            ("notas", "Notas de corretagem", Keys.None, () => new TelaNotas(_s)),
            ("operacoes", "Operações", Keys.F4, () => new TelaOperacoes(_s)),
            ("carteira", "Minha carteira", Keys.None, () => new TelaCarteira(_s)),
            ("imposto", "Imposto de renda", Keys.F5, () => new TelaImposto(_s)),
            ("declaracao", "Declaração anual", Keys.None, () => new TelaDeclaracao(_s)),
            ("proventos", "Proventos", Keys.F8, () => new TelaProventos(_s)),
            ("ativos", "Ativos", Keys.F9, () => new TelaAtivos(_s)),
            ("eventos", "Eventos corporativos", Keys.F10, () => new TelaEventos(_s)),
            ("bmf", "Resultados BM&F", Keys.None, () => new TelaResultadosBmf(_s)),
            ("situacao", "Situação inicial", Keys.None, () => new TelaSituacaoInicial(_s)),
            ("pendencias", "Pendências", Keys.None, () => new TelaPendencias(_s, (k, t) => Mostrar(k, t))),
            ("base", "Base de ativos B3", Keys.None, () => new TelaBaseB3(_s)),
        ];

        var lateral = new Panel { Dock = DockStyle.Left, Width = 236, BackColor = UiTheme.SidebarFundo };
        var marca = new Label { Text = "WelraFen Invest", Dock = DockStyle.Top, Height = 64, ForeColor = Color.White, Font = new Font("Segoe UI", 14f, FontStyle.Bold), Padding = new Padding(18, 18, 0, 0) };
        foreach (var it in _itens)
            _botoes[it.Chave] = ItemMenu(it.Tecla == Keys.None ? it.Nome : $"{it.Nome}  ({it.Tecla})", () => Mostrar(it.Chave));
        var rodape = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = UiTheme.SidebarFundo, Padding = new Padding(10, 4, 10, 12) };
        rodape.Controls.Add(ItemMenu("Backup da carteira...", Backup, rodape));
        rodape.Controls.Add(ItemMenu("Assinatura / Ativação", () => { using var f = new AtivacaoForm(_lic); f.ShowDialog(this); }, rodape));
        lateral.Controls.Add(_menu);
        lateral.Controls.Add(rodape);
        lateral.Controls.Add(marca);

        Controls.Add(_conteudo);
        Controls.Add(lateral);
        AvisoDarf();

        KeyDown += (_, e) =>
        {
            var it = _itens.FirstOrDefault(i => i.Tecla != Keys.None && i.Tecla == e.KeyCode && !e.Control && !e.Alt);
            // Os atalhos de cada tela (Ctrl+O, Ctrl+D...) estão no KeyDown dela, mas o foco fica na
            // grade ou num botão: a janela, que vê as teclas primeiro, passa as outras à tela à mostra.
            if (it.Chave is null) { if (Atual is not null) TeclaNaTela.Invoke(_telas[Atual], [e]); return; }
            e.Handled = true;
            Mostrar(it.Chave);
        };
        Load += (_, _) => Mostrar("painel");
    }

    private Button ItemMenu(string texto, Action acao, Control? pai = null)
    {
        var b = new Button
        {
            Text = texto.Replace("&", "&&"), Width = 212, Height = 38, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTheme.SidebarTexto, BackColor = UiTheme.SidebarFundo, Font = UiTheme.Base, Cursor = Cursors.Hand, Margin = new Padding(0, 1, 0, 1),
        };
        b.FlatAppearance.BorderSize = 0;
        b.Click += (_, _) => acao();
        (pai ?? _menu).Controls.Add(b);
        return b;
    }

    /// <summary>Mostra a tela da chave (criada na primeira vez), recarrega os dados e, se vier um ticker, foca nele.</summary>
    public void Mostrar(string chave, string? foco = null)
    {
        if (!_telas.TryGetValue(chave, out var tela))
        {
            tela = _itens.First(i => i.Chave == chave).Criar();
            tela.Dock = DockStyle.Fill;
            _telas[chave] = tela;
            _conteudo.Controls.Add(tela);
        }
        foreach (var (k, b) in _botoes)
        {
            b.BackColor = k == chave ? UiTheme.Primaria : UiTheme.SidebarFundo;
            b.ForeColor = k == chave ? Color.White : UiTheme.SidebarTexto;
        }
        tela.BringToFront();
        tela.Visible = true;
        foreach (Control c in _conteudo.Controls) if (c != tela && _telas.ContainsValue(c)) c.Visible = false;
        Atual = chave;
        ((ITela)tela).Atualizar();
        if (!string.IsNullOrWhiteSpace(foco) && tela is ITelaFocavel f) f.Focar(foco!);
    }

    /// <summary>DARFs vencidos ou a vencer em breve aparecem uma vez, numa faixa no topo, ao abrir a carteira.</summary>
    private void AvisoDarf()
    {
        var avisar = AgendaDarf.ParaAvisar(_s.Meses, _s.Carteira.DarfsPagos(), DateTime.Today);
        if (avisar.Count == 0) return;
        var texto = string.Join("   •   ", avisar.Select(p =>
            $"{p.Mes:00}/{p.Ano}: R$ {p.Valor:N2} " + (p.Situacao == AgendaDarf.SituacaoDarf.Vencido ? $"venceu em {p.Vencimento:dd/MM/yyyy}" : $"vence em {p.Vencimento:dd/MM/yyyy}")));
        var faixa = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = UiTheme.AmareloFundo, Padding = new Padding(14, 12, 8, 0) };
        var fechar = new LinkLabel { Text = "Fechar", Dock = DockStyle.Right, Width = 60 };
        var agenda = new LinkLabel { Text = "Abrir agenda de DARF", Dock = DockStyle.Right, Width = 170 };
        var msg = new Label { Text = "DARF a pagar — " + texto, Dock = DockStyle.Fill, ForeColor = UiTheme.Texto, Font = UiTheme.Negrito, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        fechar.LinkClicked += (_, _) => faixa.Dispose();
        agenda.LinkClicked += (_, _) => { using var d = new AgendaDarfDialog(_s); d.ShowDialog(this); };
        faixa.Controls.Add(msg);
        faixa.Controls.Add(agenda);
        faixa.Controls.Add(fechar);
        Controls.Add(faixa);
    }

    private void Backup()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "Carteira WelraFen Invest|*" + Core.Dados.Carteira.Extensao,
            FileName = Path.GetFileNameWithoutExtension(_s.Carteira.Caminho) + $"_backup_{DateTime.Now:yyyyMMdd}" + Core.Dados.Carteira.Extensao,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _s.Carteira.Backup(dlg.FileName);
            UiTheme.Info(this, "Backup gravado em " + dlg.FileName);
        }
        catch (Exception ex) { UiTheme.Erro(this, "Não foi possível gravar o backup: " + ex.Message); }
    }
}
