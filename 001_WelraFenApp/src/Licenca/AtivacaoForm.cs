/*
 * Shows the subscription state held by a LicencaManager and lets the user activate this machine by
 * e-mail, recheck the subscription online, or go to payment. The constructor builds a header with
 * a coloured state chip, a body of top-docked controls and a button footer, then calls
 * AtualizarEstado to paint the chip and status text from _lic.Estado. Activation and verification
 * await AtivacaoOnline, hand the reply to _lic (Ativar or AplicarRevalidacao) and repaint. Ocupado
 * disables the inputs around each await, so a second click cannot start another request while one
 * is running. Payment opens a modal dialog that shares the same manager, and the form repaints
 * when it closes.
 */
using WelraFen.App.Ui;

namespace WelraFen.App.Licenca;

/// <summary>
/// Tela de assinatura/ativação. Ativa no próprio aplicativo (e-mail) chamando
/// o servidor; se ainda não assinou, leva ao pagamento; e "Verificar agora" revalida a
/// assinatura (renovação / troca de máquina).
/// </summary>
public sealed class AtivacaoForm : Form
{
    /// <summary>
    /// Shared license manager: it supplies the install code, the saved e-mail and the state, and it
    /// receives the results of activation and revalidation.
    /// </summary>
    private readonly LicencaManager _lic;
    private readonly CaixaArredondada _email = new(false);
    private readonly BotaoArredondado _btnAtivar;
    private readonly BotaoArredondado _btnAssinar;
    private readonly BotaoArredondado _btnVerificar;
    private readonly Label _chip = new();
    private readonly Label _status = new();

    public AtivacaoForm(LicencaManager lic)
    {
        _lic = lic;
        Text = "Assinatura / Ativação — WelraFen Invest";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 496);
        UiTheme.Preparar(this, dialogo: true);

        var cab = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = UiTheme.SidebarFundo };
        var titulo = new Label { Text = "Assinatura / Ativação", Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(24, 20) };
        var sub = new Label { Text = "WelraFen Invest • apuração de imposto na bolsa", Font = UiTheme.SubtituloFonte, ForeColor = UiTheme.SidebarTexto, AutoSize = true, Location = new Point(25, 52) };
        _chip.AutoSize = true; _chip.Font = UiTheme.Negrito; _chip.ForeColor = Color.White; _chip.Padding = new Padding(10, 5, 10, 5); _chip.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The chip starts 560 - 160 = 400 px from the left and is anchored to the right.
        _chip.Location = new Point(ClientSize.Width - 160, 28);
        cab.Controls.AddRange(new Control[] { titulo, sub, _chip });

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 16), BackColor = UiTheme.Fundo };

        _status.Font = UiTheme.SubtituloFonte;
        _status.ForeColor = UiTheme.Texto;
        _status.AutoSize = false;
        _status.Dock = DockStyle.Top;
        _status.Height = 56;
        _status.Padding = new Padding(2);

        var elblEmail = new Label { Text = "E-mail usado na compra", Font = UiTheme.Rotulo, ForeColor = UiTheme.Sub, Dock = DockStyle.Top, Height = 20 };
        _email.Dock = DockStyle.Top;
        _email.Height = 42;
        _email.Margin = new Padding(0, 0, 0, 8);
        // Prefills the e-mail saved at the last activation, or stays empty when there is none.
        _email.Text = _lic.Email ?? "";

        _btnAtivar = UiTheme.Botao("Ativar nesta máquina", primario: true);
        _btnAtivar.Dock = DockStyle.Top;
        _btnAtivar.Height = 44;
        _btnAtivar.Margin = new Padding(0, 10, 0, 0);
        _btnAtivar.Click += async (_, _) => await AtivarAsync();

        var orientacao = new Label
        {
            Text = "Já comprou? Digite o mesmo e-mail e clique em Ativar.\nAinda não assinou? Clique em Assinar para pagar com PIX ou cartão.",
            Font = UiTheme.Rotulo, ForeColor = UiTheme.Sub, Dock = DockStyle.Top, Height = 44,
            Padding = new Padding(2, 10, 2, 0)
        };

        var lblCod = new Label
        {
            Text = "Código desta máquina: " + _lic.CodigoInstalacao,
            Font = UiTheme.Rotulo, ForeColor = UiTheme.Sub, Dock = DockStyle.Top, Height = 24, Padding = new Padding(2, 6, 2, 0)
        };
        var linkCopiar = new LinkLabel { Text = "Copiar código", Dock = DockStyle.Top, Height = 20, Font = UiTheme.Rotulo, LinkColor = UiTheme.Primaria };
        linkCopiar.LinkClicked += (_, _) =>
        {
            // Clipboard errors are swallowed so the link handler never throws.
            try { Clipboard.SetText(_lic.CodigoInstalacao); } catch { }
        };

        // Top-docked controls stack with the last one added at the top, so adding them in reverse
        // order gives: status, e-mail label, e-mail box, Ativar button, guidance, code, copy link.
        body.Controls.Add(linkCopiar);
        body.Controls.Add(lblCod);
        body.Controls.Add(orientacao);
        body.Controls.Add(_btnAtivar);
        body.Controls.Add(_email);
        body.Controls.Add(elblEmail);
        body.Controls.Add(_status);

        var rodape = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 10, 16, 10), BackColor = Color.White };
        _btnAssinar = UiTheme.Botao("Assinar / Renovar", primario: true);
        _btnAssinar.Click += (_, _) => AbrirPagamento();
        _btnVerificar = UiTheme.Botao("Verificar agora", false);
        _btnVerificar.Click += async (_, _) => await VerificarAsync();
        var btnFechar = UiTheme.Botao("Fechar", false);
        btnFechar.Click += (_, _) => Close();
        rodape.Controls.AddRange(new Control[] { _btnAssinar, _btnVerificar, btnFechar });

        // The same docking rule applies here. Fill is added first so it takes only the space left
        // after the header (added last, topmost) and the footer.
        Controls.Add(body);
        Controls.Add(rodape);
        Controls.Add(cab);

        AtualizarEstado();
    }

    private void AtualizarEstado()
    {
        // Maps each state to a tuple of chip text, chip colour and status message. Any state not
        // listed falls to BLOQUEADA.
        var info = _lic.Estado switch
        {
            EstadoLicenca.Ativado => ("ATIVA", UiTheme.Verde,
                $"Assinatura ativa. Válida até {_lic.ValidoAte:dd/MM/yyyy}" +
                (_lic.DiasAteVencer <= 7 ? $"  —  vence em {Math.Max(0, _lic.DiasAteVencer)} dia(s), renove para não travar." : ".")),
            EstadoLicenca.Trial => ("AVALIAÇÃO", UiTheme.Primaria, $"Período de avaliação: faltam {_lic.DiasRestantes} dia(s). Assine para continuar usando sem interrupção."),
            EstadoLicenca.Vencido => ("VENCIDA", UiTheme.Laranja, $"Sua assinatura venceu em {_lic.ValidoAte:dd/MM/yyyy}. Renove para voltar a usar."),
            EstadoLicenca.Expirado => ("EXPIRADA", UiTheme.Vermelho, "O período de avaliação terminou. Assine para usar o WelraFen Invest."),
            _ => ("BLOQUEADA", UiTheme.Vermelho, "Licença inválida (arquivo ou relógio do sistema alterado). Entre em contato com o suporte."),
        };
        _chip.Text = info.Item1;
        _chip.BackColor = info.Item2;
        _status.Text = info.Item3;
    }

    private async Task AtivarAsync()
    {
        // This is only a minimal check: the text must be non-blank and contain '@'. It is not full
        // address validation.
        var email = _email.Text.Trim();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            UiTheme.Erro(this, "Digite o e-mail usado na compra.");
            return;
        }
        Ocupado(true);
        try
        {
            var r = await AtivacaoOnline.AtivarAsync(_lic.CodigoInstalacao, email);
            if (r.Ok && !string.IsNullOrEmpty(r.Serial))
            {
                // The server's success still has to be accepted locally by _lic.Ativar. A local
                // rejection gets its own message, separate from a server refusal.
                if (_lic.Ativar(r.Serial!, r.ValidoAte, email, r.Assinatura))
                {
                    AtualizarEstado();
                    UiTheme.Info(this, "Ativado com sucesso!\n\n" + (_lic.ValidoAte is { } v ? $"Assinatura válida até {v:dd/MM/yyyy}." : ""));
                }
                else
                    UiTheme.Erro(this, "O servidor respondeu, mas a licença não pôde ser validada nesta máquina.\nConfira o e-mail ou fale com o suporte.");
            }
            else if (r.Conectou)
                UiTheme.Erro(this, string.IsNullOrWhiteSpace(r.Mensagem) ? "Não encontramos uma assinatura paga para este e-mail.\nClique em Assinar para contratar." : r.Mensagem);
            else
                UiTheme.Erro(this, r.Mensagem);
        }
        finally { Ocupado(false); }
    }

    private async Task VerificarAsync()
    {
        // Verification uses the stored e-mail, not the text box, so it requires an earlier
        // activation.
        if (string.IsNullOrWhiteSpace(_lic.Email))
        {
            UiTheme.Info(this, "Ative primeiro informando o e-mail da compra.");
            return;
        }
        Ocupado(true);
        try
        {
            var r = await AtivacaoOnline.VerificarAsync(_lic.CodigoInstalacao, _lic.Email);
            // The reply is always applied, even when offline, so _lic decides how a connection
            // failure affects the state. The form repaints before any message, so the chip matches
            // the text.
            _lic.AplicarRevalidacao(r.Conectou, r.Ok, r.ValidoAte, r.Assinatura);
            AtualizarEstado();
            if (!r.Conectou)
                UiTheme.Erro(this, r.Mensagem);
            else if (_lic.Estado == EstadoLicenca.Ativado)
                UiTheme.Info(this, $"Assinatura confirmada. Válida até {_lic.ValidoAte:dd/MM/yyyy}.");
            else
                UiTheme.Info(this, "O servidor informou que a assinatura não está mais ativa.");
        }
        finally { Ocupado(false); }
    }

    private void AbrirPagamento()
    {
        var email = _email.Text.Trim();
        // Without a usable e-mail, the subscription page opens in the default browser through
        // shell execute, and any failure is ignored.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://assinatura.example/#assinar") { UseShellExecute = true }); } catch { }
            return;
        }
        // The dialog is disposed on close. The repaint afterwards reflects whatever the dialog
        // changed in the shared _lic.
        using var dlg = new PagamentoOnlineDialog(_lic, email);
        dlg.ShowDialog(this);
        AtualizarEstado();
    }

    private void Ocupado(bool v)
    {
        // The e-mail box is disabled too, so the address cannot change mid-request. Fechar and the
        // copy link stay enabled.
        foreach (Control c in new Control[] { _btnAtivar, _btnAssinar, _btnVerificar, _email })
            c.Enabled = !v;
        Cursor = v ? Cursors.WaitCursor : Cursors.Default;
        // Only the Ativar button's caption changes, and leaving busy mode resets it to its fixed
        // label.
        _btnAtivar.Text = v ? "Aguarde…" : "Ativar nesta máquina";
    }
}
