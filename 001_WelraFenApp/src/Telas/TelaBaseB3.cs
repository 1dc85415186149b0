/*
 * Shows how many instruments the session's reference base holds and lets the user import COTAHIST
 * .zip or .txt files, writing progress lines into a read-only log. Atualizar refreshes the summary
 * label. The first time it finds the base empty while nothing is running, it posts a prompt
 * offering to download the previous and current year. During an import, _rodando and the disabled
 * buttons keep a second run or that prompt from starting, and Log hands every message to the UI
 * thread through BeginInvoke.
 */
using WelraFen.App.Ui;
using WelraFen.Core.Dominio;

namespace WelraFen.App.Telas;

/// <summary>A base de ativos da B3 (COTAHIST): baixa ou usa arquivo. É ela que traduz nome → ticker, classifica FII/ETF/BDR/Unit e traz strike/vencimento de opções.</summary>
public sealed partial class TelaBaseB3 : UserControl, ITela
{
    private readonly Sessao _s;
    private readonly Label _info;
    private readonly TextBox _log;
    private readonly BotaoArredondado _baixar, _arquivo;
    /// <summary>
    /// _rodando is true only while an import runs; _ofereceu ensures the empty-base prompt is
    /// offered at most once per screen instance.
    /// </summary>
    private bool _rodando, _ofereceu;

    public TelaBaseB3(Sessao s)
    {
        _s = s; BackColor = UiTheme.Fundo;
        _info = new Label { Dock = DockStyle.Top, AutoSize = true, Font = new Font("Segoe UI", 10.5f), ForeColor = UiTheme.Texto, Padding = new Padding(0, 0, 0, 12), MaximumSize = new Size(1000, 0) };
        _log = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font("Consolas", 9.5f), ScrollBars = ScrollBars.Vertical };

        _baixar = UiTheme.Botao("Baixar / atualizar da B3", true);
        _arquivo = UiTheme.Botao("Importar arquivo COTAHIST...");
        _baixar.Click += async (_, _) => await Baixar();
        _arquivo.Click += (_, _) => ImportarArquivo();

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        // _info is added after the log card, so it docks at the top and the card fills the space
        // left below it.
        corpo.Controls.Add(UiTheme.Cartao_(_log, new Padding(10)));
        corpo.Controls.Add(_info);

        Controls.Add(corpo);
        Controls.Add(UiTheme.Cabecalho("Base de ativos B3",
            "Série histórica pública da B3 (COTAHIST): converte o nome da nota em ticker (PETROBRAS PN → PETR4), classifica FII/ETF/BDR/Unit, traz strike e vencimento das opções e as cotações.",
            _arquivo, _baixar));
    }

    public void Atualizar()
    {
        _info.Text = _s.Ref.TotalInstrumentos == 0
            ? "A base ainda está vazia. Clique em \"Baixar / atualizar da B3\" (precisa de internet; cerca de 90 MB por ano)."
            : $"{_s.Ref.TotalInstrumentos:N0} instrumentos • arquivos: {string.Join(", ", _s.Ref.ArquivosImportados())}";

        if (_s.Ref.TotalInstrumentos == 0 && !_ofereceu && !_rodando)
        {
            _ofereceu = true;
            // In 2025, for example, the prompt names 2024 and 2025, and only 2024 is passed on.
            int anterior = DateTime.Today.Year - 1;
            // Posting the prompt lets Atualizar return first; the dialog then runs later from the
            // message loop.
            BeginInvoke(new Action(async () =>
            {
                if (UiTheme.Confirmar(this,
                        "A base de ativos da B3 ainda está vazia.\n\n" +
                        $"Quer baixar agora os anos {anterior} e {DateTime.Today.Year}? (precisa de internet, ~90 MB por ano)\n\n" +
                        "É o que permite ler as notas automaticamente. Você pode fazer depois ou apontar um arquivo COTAHIST."))
                    await Baixar(anterior);
            }));
        }
    }

    private void Log(string s)
    {
        // BeginInvoke cannot be used before the window handle exists, so earlier messages are
        // dropped.
        if (!IsHandleCreated) return;
        BeginInvoke(new Action(() => _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {s}\r\n")));
    }

    private async void ImportarArquivo()
    {
        using var ofd = new OpenFileDialog { Filter = "COTAHIST (*.zip;*.txt)|*.zip;*.txt", Multiselect = true };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        _rodando = true;
        _baixar.Enabled = _arquivo.Enabled = false;
        // An exception from any file ends the loop, skipping the remaining files; the message is
        // logged, and finally re-enables both buttons and refreshes the label.
        try
        {
            // Files are imported one at a time, sorted by path, each on a thread-pool thread so
            // the UI stays responsive.
            foreach (var arq in ofd.FileNames.OrderBy(x => x))
            {
                // Created on the UI thread, the Progress routes each report back to Log there.
                var prog = new Progress<string>(Log);
                await Task.Run(() => _s.Ref.ImportarCotahist(arq, prog));
            }
        }
        catch (Exception ex) { Log("ERRO: " + ex.Message); }
        finally { _rodando = false; _baixar.Enabled = _arquivo.Enabled = true; Atualizar(); }
    }
}
