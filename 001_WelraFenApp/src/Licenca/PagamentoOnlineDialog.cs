/*
 * Lets the user pick a monthly or annual plan, asks the online service for a PIX charge for that
 * plan, and shows its copy-paste code, QR image and amount, enabling the card button only when a
 * card URL comes back. Once a charge exists, a five-second timer polls the service. When the
 * service reports a validity later than the one the license had when the dialog opened, the dialog
 * hands the serial, date and signature to LicencaManager.Ativar, stops polling and closes with OK.
 * The chosen plan lives in _plano, which the radio cards set and GerarAsync reads.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraFen.App.Ui;

namespace WelraFen.App.Licenca
{
    /// <summary>Janela de assinatura/renovação: escolhe plano (mensal/anual), gera o PIX e
    /// confere o pagamento sozinho — ao cair, libera o acesso na hora. Alternativa: cartão.</summary>
    public sealed class PagamentoOnlineDialog : Form
    {
        private readonly LicencaManager _lic;
        private readonly string _email;
        /// <summary>
        /// Validity snapshot taken at construction. ConferirAsync counts only a later date as a
        /// finished payment, so a check that just echoes the current validity does not close the
        /// window.
        /// </summary>
        private readonly DateTime? _validadeBase;
        private readonly BotaoArredondado _btnPix, _btnCartao;
        /// <summary>
        /// The default matches the Mensal card, which is created checked. CheckedChanged replaces
        /// it when the selection moves.
        /// </summary>
        private string _plano = "mensal";
        private readonly Label _valor = new Label();
        private readonly TextBox _copiaCola = new TextBox();
        private readonly PictureBox _qr = new PictureBox();
        private readonly Label _aviso = new Label();
        /// <summary>
        /// Stays empty until a charge returns a card URL. While it is empty, the card button is
        /// disabled and its click does nothing.
        /// </summary>
        private string _urlCartao = "";
        /// <summary>
        /// Polls every 5000 ms. It starts only after a charge is generated and stops on success or
        /// when the form closes.
        /// </summary>
        private readonly System.Windows.Forms.Timer _poll = new() { Interval = 5000 };

        public PagamentoOnlineDialog(LicencaManager lic, string email)
        {
            _lic = lic; _email = email; _validadeBase = lic.ValidoAte;
            Text = "Assinatura — WelraFen Invest";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 560);
            UiTheme.Preparar(this, dialogo: true);

            var faixa = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.SidebarFundo };
            faixa.Controls.Add(new Label
            {
                Text = "Escolha o plano e pague",
                Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold), ForeColor = Color.White,
                AutoSize = true, Location = new Point(24, 18),
            });

            var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 14, 24, 14), BackColor = UiTheme.Fundo };

            // ---- Plano ----
            var planos = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 76, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
            var r1 = CartaoPlano("Mensal", "R$ 29,90 / mês", "mensal", true);
            var r2 = CartaoPlano("Anual", "R$ 299 / ano  (2 meses grátis)", "anual", false);
            planos.Controls.AddRange(new[] { r1, r2 });

            // ---- Valor + PIX ----
            _valor.Font = UiTheme.Negrito; _valor.ForeColor = UiTheme.Texto; _valor.Dock = DockStyle.Top; _valor.Height = 28; _valor.Padding = new Padding(2, 6, 0, 0);
            var rotPix = new Label { Text = "PIX copia-e-cola (Banco Inter)", Font = UiTheme.Rotulo, ForeColor = UiTheme.Sub, Dock = DockStyle.Top, Height = 20, Padding = new Padding(2, 6, 0, 0) };
            _copiaCola.ReadOnly = true; _copiaCola.Dock = DockStyle.Top; _copiaCola.Font = new Font("Consolas", 8.5f); _copiaCola.Multiline = true; _copiaCola.Height = 46; _copiaCola.BorderStyle = BorderStyle.FixedSingle;
            _copiaCola.ScrollBars = ScrollBars.Vertical;
            _qr.SizeMode = PictureBoxSizeMode.Zoom; _qr.Dock = DockStyle.Top; _qr.Height = 180; _qr.Margin = new Padding(0, 8, 0, 0);

            _aviso.Font = UiTheme.Rotulo; _aviso.ForeColor = UiTheme.Sub; _aviso.Dock = DockStyle.Top; _aviso.Height = 36;
            _aviso.Text = "Assim que o pagamento cair, esta janela libera o acesso automaticamente."; _aviso.Padding = new Padding(2, 8, 0, 0);

            // Top-docked controls added later sit above earlier ones, so adding in reverse order
            // puts the plans first and this notice at the bottom.
            corpo.Controls.Add(_aviso);
            corpo.Controls.Add(_qr);
            corpo.Controls.Add(_copiaCola);
            corpo.Controls.Add(rotPix);
            corpo.Controls.Add(_valor);
            corpo.Controls.Add(planos);

            // ---- Botões ----
            var rodape = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 10, 16, 10), BackColor = Color.White };
            _btnPix = UiTheme.Botao("Gerar PIX", true);
            _btnPix.Click += async (_, _) => await GerarAsync();
            _btnCartao = UiTheme.Botao("Pagar com cartão", false);
            _btnCartao.Enabled = false;
            _btnCartao.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(_urlCartao)) { try { Process.Start(new ProcessStartInfo(_urlCartao) { UseShellExecute = true }); } catch { } } };
            var btnCopiar = UiTheme.Botao("Copiar PIX", false);
            btnCopiar.Click += (_, _) => { try { if (_copiaCola.TextLength > 0) Clipboard.SetText(_copiaCola.Text); } catch { } };
            rodape.Controls.AddRange(new Control[] { _btnPix, _btnCartao, btnCopiar });

            Controls.Add(corpo);
            Controls.Add(rodape);
            Controls.Add(faixa);

            _poll.Tick += async (_, _) => await ConferirAsync();
            // Stops polling so queued ticks don't keep querying the service after the form is
            // gone.
            FormClosed += (_, _) => _poll.Stop();
        }

        private Control CartaoPlano(string titulo, string preco, string plano, bool selecionado)
        {
            var rb = new RadioButton
            {
                Text = titulo + "\n" + preco, Checked = selecionado,
                Width = 230, Height = 64,
                Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter,
                Font = UiTheme.Base, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Cursor = Cursors.Hand,
            };
            rb.FlatAppearance.CheckedBackColor = Color.FromArgb(219, 234, 254);
            rb.FlatAppearance.BorderColor = UiTheme.Borda;
            // Both cards share one FlowLayoutPanel, so WinForms unchecks the other card
            // automatically. The shown amount belonged to the previous plan's charge, so it is
            // cleared until a new PIX is generated.
            rb.CheckedChanged += (_, _) => { if (rb.Checked) { _plano = plano; _valor.Text = ""; } };
            return rb;
        }

        private async Task GerarAsync()
        {
            // Disables the PIX button during the request so a second charge can't be started
            // concurrently. The finally block re-enables it even after the early return on
            // failure.
            Ocupado(true);
            try
            {
                var p = await AtivacaoOnline.RenovarAsync(_lic.CodigoInstalacao, _email, _plano);
                if (!p.Ok)
                {
                    // If the service connected and gave a message, or did not connect at all, the
                    // message is shown. If it connected without a message, the signup page opens
                    // in the browser instead.
                    if (p.Conectou && !string.IsNullOrWhiteSpace(p.Mensagem))
                        UiTheme.Erro(this, p.Mensagem);
                    else if (!p.Conectou)
                        UiTheme.Erro(this, p.Mensagem);
                    else { try { Process.Start(new ProcessStartInfo("https://licencas.example/irpf/#assinar") { UseShellExecute = true }); } catch { } }
                    return;
                }
                _valor.Text = p.Valor > 0 ? $"Valor: R$ {p.Valor:N2}" : "";
                _copiaCola.Text = p.PixCopiaCola;
                _urlCartao = p.UrlCartao;
                _btnCartao.Enabled = !string.IsNullOrWhiteSpace(_urlCartao);
                MostrarQr(p.PixQrBase64);
                // Polling starts only once a charge exists. Generating again while the timer runs
                // just leaves it running.
                _poll.Start();
            }
            finally { Ocupado(false); }
        }

        private void MostrarQr(string base64)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(base64)) { _qr.Image = null; return; }
                // Accepts a data URI such as "data:image/png;base64,AAAA" by cutting everything up
                // to and including "base64," (7 characters), which leaves only the payload.
                var i = base64.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
                if (i >= 0) base64 = base64[(i + 7)..];
                using var ms = new MemoryStream(Convert.FromBase64String(base64.Trim()));
                // The previous image is disposed before it is replaced. Any decode failure falls
                // into the catch and leaves the box empty.
                _qr.Image?.Dispose();
                _qr.Image = Image.FromStream(ms);
            }
            catch { _qr.Image = null; }
        }

        private async Task ConferirAsync()
        {
            var p = await AtivacaoOnline.VerificarAsync(_lic.CodigoInstalacao, _email);
            // A tick that can't reach the service is ignored, so the next tick simply retries.
            if (!p.Conectou) return; // segue tentando
            if (p.Ok && p.ValidoAte.HasValue)
            {
                var nova = p.ValidoAte.Value;
                // Example: if the license was valid through some day and the service returns a
                // date 30 days later, this counts as a renewal. If it returns the same day,
                // polling continues. With no prior validity, any returned date counts.
                if (_validadeBase == null || nova.Date > _validadeBase.Value.Date) // renovou
                {
                    // Falls back to the stored serial when the response has none. Ativar checks
                    // the serial against the install code and stores the date and signature only
                    // if the signature verifies.
                    _lic.Ativar(p.Serial ?? _lic.Serial ?? "", nova, _email, p.Assinatura);
                    // The timer is stopped before the modal message appears. WinForms timers keep
                    // ticking during a modal message loop, so this prevents a second activation
                    // pass.
                    _poll.Stop();
                    UiTheme.Info(this, $"Pagamento confirmado! Assinatura válida até {nova:dd/MM/yyyy}.");
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }

        private void Ocupado(bool v)
        {
            _btnPix.Enabled = !v;
            _btnPix.Text = v ? "Gerando…" : "Gerar PIX";
            Cursor = v ? Cursors.WaitCursor : Cursors.Default;
        }
    }
}
