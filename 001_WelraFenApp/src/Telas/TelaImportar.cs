/*
 * Lets the user bring broker trade notes and exchange statements into the portfolio in this UI
 * screen, in two separate flows. Dropped or selected PDFs are first tried as futures-result notes,
 * which are confirmed and saved at once, and otherwise parsed into notes that stay in memory in
 * `_notas` for review. The top grid lists those notes and the lower grid shows the operations of
 * the selected one; edits in both grids write straight through to the parsed `Nota`/`Operacao`
 * objects. `Gravar` then saves the checked notes and registers any unknown assets. The statement
 * flow (`ImportarB3`) reads Excel/CSV files, drops anything whose key already exists in the
 * portfolio, and saves the rest after a confirmation.
 */
using System.Drawing;
using System.Windows.Forms;
using WelraFen.App.Ui;
using WelraFen.Core.Dominio;
using WelraFen.Core.Notas;

namespace WelraFen.App.Telas;

public sealed class TelaImportar : UserControl, ITela
{
    private readonly Sessao _s;
    /// <summary>
    /// Both grids are built writable so that the few columns left editable below can accept input;
    /// every other column is switched to read-only after creation.
    /// </summary>
    private readonly DataGridView _gNotas = UiTheme.Grade(ro: false);
    private readonly DataGridView _gOps = UiTheme.Grade(ro: false);
    private readonly BotaoArredondado _btImportar;
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 28, ForeColor = UiTheme.Sub, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Working set of parsed notes shared by every handler; the grids bind to copies of this list,
    /// but the `LinhaNota` objects inside are the same ones.
    /// </summary>
    private readonly List<LinhaNota> _notas = new();

    public TelaImportar(Sessao s)
    {
        _s = s;
        BackColor = UiTheme.Fundo;

        var btSel = UiTheme.Botao("Selecionar PDFs...  (Ctrl+O)");
        _btImportar = UiTheme.Botao("Gravar notas marcadas  (Ctrl+S)", cor: UiTheme.Verde);
        var btLimpar = UiTheme.Botao("Limpar", primario: false);
        var btB3 = UiTheme.Botao("Importar extrato da B3...", primario: false);
        btSel.Click += (_, _) => Selecionar();
        _btImportar.Click += (_, _) => Gravar();
        btLimpar.Click += (_, _) => { _notas.Clear(); Recarregar(); };
        btB3.Click += (_, _) => ImportarB3();
        _btImportar.Enabled = false;

        // ---- grade de notas ----
        _gNotas.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Gravar", DataPropertyName = "Importar", Width = 64, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        UiTheme.Col(_gNotas, "Arquivo", nameof(LinhaNota.Arquivo), null, 0, false);
        UiTheme.Col(_gNotas, "Nº nota", nameof(LinhaNota.Numero), null, 90, false);
        UiTheme.Col(_gNotas, "Pregão", nameof(LinhaNota.Data), "dd/MM/yyyy", 95, false);
        UiTheme.Col(_gNotas, "Corretora (editável)", nameof(LinhaNota.Corretora), null, 0, false);
        UiTheme.Col(_gNotas, "Operações", nameof(LinhaNota.Operacoes), "N0", 85, false);
        UiTheme.Col(_gNotas, "Custos", nameof(LinhaNota.Custos), "N2", 80, false);
        UiTheme.Col(_gNotas, "Conferência", nameof(LinhaNota.Conferencia), null, 120, false);
        UiTheme.Col(_gNotas, "Tickers pendentes", nameof(LinhaNota.Pendentes), "N0", 120, false);
        UiTheme.Col(_gNotas, "Situação", nameof(LinhaNota.Situacao), null, 150, false);
        // Only the checkbox and the broker name stay editable; the broker name writes through to
        // the note, so it changes what the duplicate check and `Gravar` see.
        foreach (DataGridViewColumn c in _gNotas.Columns) c.ReadOnly = c.DataPropertyName is not ("Importar" or "Corretora");
        // Changing the selected note rebuilds the operations grid from that note's operations.
        _gNotas.SelectionChanged += (_, _) => MostrarOps();
        // Colors the check column green when the note reconciled and orange otherwise, and paints
        // a yellow background on a nonzero pending-ticker count.
        _gNotas.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.CellStyle is null || _gNotas.Rows[e.RowIndex].DataBoundItem is not LinhaNota l) return;
            if (_gNotas.Columns[e.ColumnIndex].DataPropertyName == nameof(LinhaNota.Conferencia))
                e.CellStyle.ForeColor = l.Lida.Conferida ? UiTheme.Verde : UiTheme.Laranja;
            if (_gNotas.Columns[e.ColumnIndex].DataPropertyName == nameof(LinhaNota.Pendentes) && l.Pendentes > 0)
                e.CellStyle.BackColor = UiTheme.AmareloFundo;
        };

        // ---- grade de operações da nota selecionada ----
        UiTheme.Col(_gOps, "C/V", nameof(LinhaOp.CV), null, 46, false);
        UiTheme.Col(_gOps, "Mercado", nameof(LinhaOp.Mercado), null, 150, false);
        UiTheme.Col(_gOps, "Especificação na nota", nameof(LinhaOp.Especificacao), null, 0, false);
        UiTheme.Col(_gOps, "Ticker (editável)", nameof(LinhaOp.Ticker), null, 120, false);
        UiTheme.Col(_gOps, "Opção exercida", nameof(LinhaOp.Opcao), null, 120, false);
        UiTheme.Col(_gOps, "Qtd", nameof(LinhaOp.Quantidade), "N0", 80, false);
        UiTheme.Col(_gOps, "Preço", nameof(LinhaOp.Preco), "N2", 80, false);
        UiTheme.Col(_gOps, "Valor", nameof(LinhaOp.Valor), "N2", 95, false);
        UiTheme.Col(_gOps, "Custos", nameof(LinhaOp.Custos), "N2", 75, false);
        foreach (DataGridViewColumn c in _gOps.Columns) c.ReadOnly = c.DataPropertyName is not (nameof(LinhaOp.Ticker) or nameof(LinhaOp.Opcao));
        _gOps.CellFormatting += (_, e) =>
        {
            // Blank tickers get a yellow background, matching the pending count shown in the notes
            // grid.
            if (e.RowIndex < 0 || e.CellStyle is null || _gOps.Rows[e.RowIndex].DataBoundItem is not LinhaOp l) return;
            if (_gOps.Columns[e.ColumnIndex].DataPropertyName == nameof(LinhaOp.Ticker) && string.IsNullOrWhiteSpace(l.Ticker))
                e.CellStyle.BackColor = UiTheme.AmareloFundo;
        };
        // ao preencher o ticker de uma operação pendente, aproveita para todas as notas pendentes com a mesma especificação
        _gOps.CellEndEdit += (_, e) =>
        {
            // The typed ticker is copied only into operations that are still blank, have exactly
            // the same specification text and are not exercises, so tickers the user has already
            // filled in are never overwritten.
            if (_gOps.Rows[e.RowIndex].DataBoundItem is LinhaOp op && _gOps.Columns[e.ColumnIndex].DataPropertyName == nameof(LinhaOp.Ticker)
                && !string.IsNullOrWhiteSpace(op.Ticker) && !string.IsNullOrWhiteSpace(op.Especificacao))
            {
                foreach (var n in _notas)
                    foreach (var o in n.Lida.Nota.Operacoes.Where(x => string.IsNullOrWhiteSpace(x.Ticker) && x.Especificacao == op.Especificacao && !x.EhExercicio))
                        o.Ticker = op.Ticker;
                // Repaints the notes grid so the Pendentes counts, which are computed on read,
                // show the new values.
                _gNotas.Invalidate();
            }
            AtualizarStatus();
        };

        // The fill container is added before the status bar and header; WinForms docks in reverse
        // z-order, so the header and bottom label take their edges first and the split fills what
        // is left.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 230, BackColor = UiTheme.Fundo };
        split.Panel1.Controls.Add(UiTheme.Cartao_(_gNotas, new Padding(4)));
        split.Panel2.Padding = new Padding(0, 10, 0, 0);
        split.Panel2.Controls.Add(UiTheme.Cartao_(_gOps, new Padding(4)));

        Controls.Add(split);
        Controls.Add(_status);
        Controls.Add(UiTheme.Cabecalho(
            "Importar notas de corretagem",
            "Selecione os PDFs das notas (padrão SINACOR — XP, Clear, Rico, BTG, Itaú, Inter, Nubank, Genial...). Confira a coluna Conferência e preencha os tickers em amarelo; o sistema aprende para as próximas. Ou use \"Importar extrato da B3\" para os relatórios de Negociação/Movimentação (Excel/CSV) da Área do Investidor.",
            btLimpar, btB3, _btImportar, btSel));

        // The shortcuts only reach this handler while the control itself has keyboard focus.
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.O) { e.Handled = true; Selecionar(); }
            if (e.Control && e.KeyCode == Keys.S) { e.Handled = true; Gravar(); }
        };
        AllowDrop = true;
        // Only file drops are accepted; the files are passed to `Ler`, which ignores anything that
        // is not a `.pdf`.
        DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] arqs) Ler(arqs); };
    }

    /// <summary>
    /// Screen refresh for `ITela`, which only recomputes the status line and the enabled state of
    /// the save button.
    /// </summary>
    public void Atualizar() => AtualizarStatus();

    private void Selecionar()
    {
        using var dlg = new OpenFileDialog { Filter = "Notas de corretagem (PDF)|*.pdf", Multiselect = true, Title = "Selecione as notas de corretagem" };
        if (dlg.ShowDialog(this) == DialogResult.OK) Ler(dlg.FileNames);
    }

    private void Ler(IEnumerable<string> arquivos)
    {
        // Documentos deste titular (CPF) a serem ignorados. Considera o prefixo de 3 dígitos, os 5 primeiros
        // e o CPF completo, porque algumas corretoras truncam o CPF impresso logo após o prefixo.
        var cpf = _s.Carteira.Cpf;
        // With an 11-digit CPF the list holds three entries (3 digits, 5 digits, full); with a
        // shorter value only the prefixes that fit are added, and with fewer than 3 characters the
        // list is empty.
        var docsTitular = new List<string>();
        if (cpf.Length >= 3) docsTitular.Add(cpf[..3]);
        if (cpf.Length >= 5) docsTitular.Add(cpf[..5]);
        if (cpf.Length == 11) docsTitular.Add(cpf);

        var erros = new List<string>();
        var resBmf = new List<ResultadoBmf>();
        var avisosBmf = new List<string>();

        Cursor = Cursors.WaitCursor;
        try
        {
            // Maps each broker tax id to the name on the first stored note with that id, so newly
            // read notes from the same issuer get the same broker name.
            var corretorasPorCnpj = _s.Carteira.Notas(false)
                .Where(n => n.CnpjCorretora is not null)
                .GroupBy(n => n.CnpjCorretora!).ToDictionary(g => g.Key, g => g.First().Corretora);

            foreach (var arq in arquivos.Where(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
            {
                // NotaBMF02: não é nota de corretagem, é resultado de mercado futuro (BM&F).
                // Tentar ler como Sinacor só geraria "Arquivo não reconhecido" — lança direto na ficha BM&F.
                var bmf = ImportadorBmf.LerPdf(arq, docsTitular);
                resBmf.AddRange(bmf.Resultados);
                avisosBmf.AddRange(bmf.Avisos);
                // A file that yields at least one futures result is treated only as a futures note
                // and is not parsed again as a regular note; its warnings are kept either way.
                if (bmf.Resultados.Count > 0) continue;

                var leitura = ParserSinacor.LerPdf(arq, docsTitular);
                erros.AddRange(leitura.Erros);
                // Broker tax ids not seen before are added to the map with the name from this
                // note, so later notes in the same batch follow the first name read.
                foreach (var n in leitura.Notas)
                {
                    // normaliza a corretora do mesmo emissor
                    if (n.Nota.CnpjCorretora is not null && corretorasPorCnpj.TryGetValue(n.Nota.CnpjCorretora, out var padrao))
                        n.Nota.Corretora = padrao;
                    else if (n.Nota.CnpjCorretora is not null)
                        corretorasPorCnpj[n.Nota.CnpjCorretora] = n.Nota.Corretora;

                    // Ticker resolution runs before the duplicate check and before the note is
                    // shown, so blank tickers left after this are the ones highlighted for manual
                    // entry.
                    ResolvedorTickers.Resolver(n.Nota, _s.Ref);

                    // A note counts as already loaded when number, trading date and the broker
                    // name (after normalization) all match one in `_notas`; reading the same PDF
                    // twice therefore adds nothing.
                    if (_notas.Any(x => x.Numero == n.Nota.Numero && x.Data == n.Nota.DataPregao && x.Corretora == n.Nota.Corretora)) continue;

                    var linha = new LinhaNota { Lida = n };
                    // Notes already in the portfolio are still listed, but unchecked, so they are
                    // skipped on save unless the user checks them again.
                    if (_s.Carteira.NotaExiste(n.Nota))
                    {
                        linha.Situacao = "Já importada";
                        linha.Importar = false;
                    }
                    else
                        linha.Situacao = n.LinhasNaoLidas.Count > 0 ? $"{n.LinhasNaoLidas.Count} linha(s) não lida(s)" : "Nova";
                    _notas.Add(linha);
                }
            }
        }
        finally { Cursor = Cursors.Default; }

        // Notes are listed in trading-date order, whatever the order the files came in.
        _notas.Sort((a, b) => a.Data.CompareTo(b.Data));
        Recarregar();

        // As notas de futuros são lançadas direto na ficha de mercado futuro
        // (exigir escolher mercado/ativo no diálogo era fricção à toa — o ativo vem da nota).
        ImportarBmf(resBmf, avisosBmf);

        // At most 20 distinct parse errors are shown, in one dialog.
        if (erros.Count > 0)
            UiTheme.Erro(this, string.Join("\n", erros.Distinct().Take(20)));

        // Warnings are collected from every note in `_notas`, not only the ones from this batch,
        // and are shown only when there are between 1 and 15 distinct ones.
        var avisosNovos = _notas.SelectMany(n => n.Lida.Avisos).Distinct().ToList();
        if (avisosNovos.Count > 0 && avisosNovos.Count <= 15)
            UiTheme.Info(this, "Atenção:\n\n" + string.Join("\n", avisosNovos));
    }

    /// <summary>Apura e lança na ficha BM&amp;F os resultados das notas de futuros, sem pedir nada.</summary>
    private void ImportarBmf(List<ResultadoBmf> lidos, List<string> avisos)
    {
        // Futures warnings are shown even when no result was read, capped at 15 distinct lines.
        if (avisos.Count > 0)
            UiTheme.Info(this, "Notas BM&F:\n\n" + string.Join("\n", avisos.Distinct().Take(15)));
        if (lidos.Count == 0) return;

        // evita duplicar nota BM&F já lançada anteriormente
        var jaTem = _s.Carteira.ResultadosBmf().Select(ChaveBmf).ToHashSet();
        // Duplicates are removed twice: inside the batch by keeping the first of each key, and
        // against stored results by the existing-key set; the rest is sorted by date.
        var novas = lidos.GroupBy(ChaveBmf).Select(g => g.First()).Where(b => !jaTem.Contains(ChaveBmf(b))).OrderBy(b => b.Data).ToList();
        if (novas.Count == 0)
        {
            UiTheme.Info(this, "As notas BM&F dessas corretagens já estão lançadas.");
            return;
        }

        // The totals cover every new result, while the listed preview shows only the first 12.
        var totDt = novas.Sum(b => b.ResultadoDayTrade);
        var totNd = novas.Sum(b => b.ResultadoComum);
        var lista = string.Join("\n", novas.Take(12).Select(b => $"  {b.Data:dd/MM/yyyy}  {b.Mercadoria ?? "BM&F"}  day trade {b.ResultadoDayTrade:N2}  posição {b.ResultadoComum:N2}"));
        if (!UiTheme.Confirmar(this, $"Encontrei {novas.Count} nota(s) de futuros (BM&F):\n\n{lista}\n\n" +
            $"Total day trade: {totDt:N2}   •   Total posição: {totNd:N2}\n\nLançar na ficha de mercado futuro?")) return;
        // `Id` is set to 0 before each save, and the cached session data is refreshed after the
        // loop.
        foreach (var b in novas) { b.Id = 0; _s.Carteira.SalvarResultadoBmf(b); }
        _s.Invalidar();
        UiTheme.Info(this, $"{novas.Count} resultado(s) BM&F lançado(s). Veja em Imposto (coluna Futuros) e em Resultados BM&F.");
    }

    private void Recarregar()
    {
        // Setting the source to null and then to a new copy of the list forces the grid to rebind,
        // so added or removed notes appear.
        _gNotas.DataSource = null;
        _gNotas.DataSource = _notas.ToList();
        MostrarOps();
        AtualizarStatus();
    }

    private void MostrarOps()
    {
        // With no current row the operations grid is bound to null and shows empty.
        var linha = _gNotas.CurrentRow?.DataBoundItem as LinhaNota;
        // New wrappers are built on each call, but they wrap the note's own `Operacao` objects, so
        // edits survive reselecting the note.
        _gOps.DataSource = linha?.Lida.Nota.Operacoes.Select(o => new LinhaOp { Op = o }).ToList();
    }

    private void AtualizarStatus()
    {
        // Counts cover only checked notes; the save button is enabled only while at least one note
        // is checked.
        var marcadas = _notas.Where(n => n.Importar).ToList();
        var pend = marcadas.Sum(n => n.Pendentes);
        var divergentes = marcadas.Count(n => !n.Lida.Conferida);
        _btImportar.Enabled = marcadas.Count > 0;
        // Example: 4 notes read, 3 checked with 2 blank tickers and 1 unreconciled note gives "4
        // nota(s) lida(s) • 3 marcada(s) para gravar • 2 ticker(s) pendente(s) • 1 sem conferência
        // OK" in orange.
        _status.Text = _notas.Count == 0
            ? "Arraste os PDFs para esta tela ou clique em Selecionar PDFs."
            : $"{_notas.Count} nota(s) lida(s) • {marcadas.Count} marcada(s) para gravar • {pend} ticker(s) pendente(s) • {divergentes} sem conferência OK";
        _status.ForeColor = pend > 0 ? UiTheme.Laranja : UiTheme.Sub;
    }

    // ============================================================ extrato B3 (Excel/CSV)

    /// <summary>Chave para reconhecer uma operação já lançada (idempotência). Os números sem zeros
    /// à direita: a nota dá 38,90 e a planilha 38,9.</summary>
    public static string ChaveOp(Operacao o) => $"{o.Data:yyyyMMdd}|{o.Ticker}|{o.Lado}|{o.Mercado}|{o.Quantidade:0.########}|{o.Preco:0.########}";
    /// <summary>
    /// Same trailing-zero formatting as `ChaveOp`; the type is keyed by its numeric enum value.
    /// </summary>
    public static string ChaveProv(Provento p) => $"{p.DataPagamento:yyyyMMdd}|{p.Ticker}|{(int)p.Tipo}|{p.ValorBruto:0.########}";
    /// <summary>
    /// Normalizes the ticker so that differently written codes for the same asset produce one key.
    /// </summary>
    public static string ChaveEvt(EventoCorporativo e) => $"{e.Data:yyyyMMdd}|{Core.Calculo.Tickers.Normalizar(e.Ticker)}|{(int)e.Tipo}|{e.QuantidadeAjuste:0.########}|{e.ValorUnitario:0.########}";

    private void ImportarB3()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Extrato da B3 (Excel/CSV)|*.xlsx;*.csv",
            Multiselect = true,
            Title = "Relatórios da Área do Investidor B3 (Negociação e/ou Movimentação)"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var lidasOp = new List<Operacao>();
        var lidasProv = new List<Provento>();
        var lidasEvt = new List<EventoCorporativo>();
        var avisos = new List<string>();
        Cursor = Cursors.WaitCursor;
        try
        {
            // lembrar ordem alfabética: Movimentação antes de Negociação no alfabético...
            foreach (var arq in dlg.FileNames.OrderBy(a => a))
            {
                // A file that throws becomes a warning with its file name, and the remaining files
                // are still read.
                try
                {
                    var r = Core.Notas.ImportadorB3.Importar(arq);
                    lidasOp.AddRange(r.Operacoes);
                    lidasProv.AddRange(r.Proventos);
                    lidasEvt.AddRange(r.Eventos);
                    avisos.AddRange(r.Avisos);
                }
                catch (Exception ex) { avisos.Add(Path.GetFileName(arq) + ": " + ex.Message); }
            }
        }
        finally { Cursor = Cursors.Default; }

        // ---- idempotência: só o que ainda não está na carteira ----
        var chavesOp = _s.Carteira.Operacoes().Select(ChaveOp).ToHashSet();
        // `HashSet.Add` returns false for keys already present, so this filter drops both records
        // already in the portfolio and repeats between the files being imported; for example, the
        // same trade in two overlapping statements is kept once.
        var novasOp = lidasOp.Where(o => chavesOp.Add(ChaveOp(o))).ToList();
        var chavesProv = _s.Carteira.Proventos().Select(ChaveProv).ToHashSet();
        var novasProv = lidasProv.Where(p => chavesProv.Add(ChaveProv(p))).ToList();
        var chavesEvt = _s.Carteira.Eventos().Select(ChaveEvt).ToHashSet();
        var novasEvt = lidasEvt.Where(e => chavesEvt.Add(ChaveEvt(e))).ToList();

        // With nothing new, the message says whether the files were read but already imported or
        // held no records at all, followed by up to 10 warnings.
        if (novasOp.Count == 0 && novasProv.Count == 0 && novasEvt.Count == 0)
        {
            UiTheme.Info(this, ((lidasOp.Count + lidasProv.Count + lidasEvt.Count) > 0
                ? "Tudo que estava no extrato já consta na carteira."
                : "Não encontrei operações, proventos nem eventos nesses arquivos.")
                + (avisos.Count > 0 ? "\n\n" + string.Join("\n", avisos.Distinct().Take(10)) : ""));
            return;
        }

        var msg = "Encontrei no extrato da B3:\n\n" +
                  $"• {novasOp.Count} operação(ões) nova(s)\n• {novasProv.Count} provento(s) novo(s)\n• {novasEvt.Count} evento(s) corporativo(s) novo(s)\n\nImportar para a carteira?";
        if (novasEvt.Count > 0)
            msg += "\n\nEventos: " + string.Join(", ", novasEvt.GroupBy(e => e.Tipo).Select(g => $"{g.Count()} {g.Key.ToString().ToLowerInvariant()}"));
        // The cost warning appears only when there are operations to import.
        if (novasOp.Count > 0) msg += "\n\nObs.: o extrato da B3 não traz corretagem/emolumentos — as operações entram com custo 0. Para o centavo exato, importe também as notas em PDF.";
        if (!UiTheme.Confirmar(this, msg)) return;

        // ---- ativos novos: checar classificação ----
        var ativos = _s.Carteira.Ativos();
        // Creates a suggested asset record only for non-blank tickers that are not yet in
        // `ativos`; adding it to the dictionary keeps later calls from creating it again.
        void GarantirAtivo(string? t, DateTime data)
        {
            if (string.IsNullOrWhiteSpace(t) || ativos.ContainsKey(t)) return;
            var a = ResolvedorTickers.SugerirAtivo(t, _s.Ref, data);
            _s.Carteira.SalvarAtivo(a);
            ativos[a.Ticker] = a;
        }

        // Sequence numbers increase across all imported operations in date order, starting at 0
        // for each import.
        int seq = 0;
        foreach (var o in novasOp.OrderBy(o => o.Data))
        {
            o.NotaId = null; // notas do extrato da B3 não são gravadas como "nota" (chave única em nota exigiria número artificial)
            o.Id = 0;
            o.Sequencia = seq++;
            _s.Carteira.SalvarOperacao(o);
            GarantirAtivo(o.Ticker, o.Data);
            GarantirAtivo(o.OpcaoExercida, o.Data);
        }
        foreach (var p in novasProv.OrderBy(p => p.DataPagamento))
        {
            p.Id = 0;
            _s.Carteira.SalvarProvento(p);
        }
        foreach (var e in novasEvt.OrderBy(e => e.Data))
        {
            e.Id = 0;
            GarantirAtivo(e.Ticker, e.Data);
            _s.Carteira.SalvarEvento(e);
        }

        _s.Invalidar();
        // This counts every asset in the dictionary with type `Acao`, including ones that existed
        // before this import.
        var semClasse = ativos.Values.Count(a => a.Tipo == TipoAtivo.Acao);
        UiTheme.Info(this, $"Importado da B3:\n• {novasOp.Count} operação(ões)\n• {novasProv.Count} provento(s)\n• {novasEvt.Count} evento(s) corporativo(s)."
            + (semClasse > 0 ? $"\n\n{semClasse} ativo(s) ainda sem classificação — confira em Ativos (F9)." : "")
            + (avisos.Any(a => a.Contains("F10")) ? "\n\nAlguns eventos (cisão/fusão/subscrição/fração) precisam ser lançados à mão em Eventos corporativos (F10):\n" + string.Join("\n", avisos.Where(a => a.Contains("F10")).Distinct().Take(8)) : "")
            + "\n\nVeja em Operações (F4), Proventos (F8) e Eventos corporativos (F10). A apuração já foi recalculada.");
    }

    private void Gravar()
    {
        // Commits any cell still being edited, so a ticker typed but not yet confirmed reaches the
        // operation before the checks below.
        _gOps.EndEdit();
        _gNotas.EndEdit();
        var marcadas = _notas.Where(n => n.Importar).ToList();
        if (marcadas.Count == 0) return;

        // A single blank ticker in any checked note blocks the whole save; the message shows the
        // total count and the specification of the first one.
        if (marcadas.SelectMany(n => n.Lida.Nota.Operacoes).FirstOrDefault(o => string.IsNullOrWhiteSpace(o.Ticker)) is { } pend)
        {
            UiTheme.Erro(this, $"Há {marcadas.SelectMany(n => n.Lida.Nota.Operacoes).Count(o => string.IsNullOrWhiteSpace(o.Ticker))} operação(ões) sem ticker (em amarelo). Ex.: \"{pend.Especificacao}\".\nDigite o código (ex.: PETR4) na coluna Ticker.");
            return;
        }

        // Notes with no net value to check against also count as unreconciled, because `Conferida`
        // is false for them.
        var divergentes = marcadas.Where(n => !n.Lida.Conferida).ToList();
        if (divergentes.Count > 0 && !UiTheme.Confirmar(this, $"{divergentes.Count} nota(s) não bateram com o \"Líquido para\" da nota (ou não têm esse campo).\n" +
            "Isso pode indicar taxa ou linha não lida. Gravar mesmo assim? (você pode corrigir depois em Notas de corretagem)")) return;

        var ativos = _s.Carteira.Ativos();
        int gravadas = 0;
        foreach (var ln in marcadas)
        {
            var nota = ln.Lida.Nota;
            // Existence is checked again at save time, so a note saved since it was read is marked
            // and skipped instead of being saved twice.
            if (_s.Carteira.NotaExiste(nota)) { ln.Situacao = "Já importada"; ln.Importar = false; continue; }

            // aprende o mapeamento nome→ticker e garante o cadastro dos ativos
            foreach (var o in nota.Operacoes)
            {
                // The name-to-ticker mapping is saved only for non-exercise operations with a
                // specification, a ticker that is not an option, and a stored mapping that
                // differs, so repeated saves do not rewrite the same mapping.
                if (!o.EhExercicio && !string.IsNullOrWhiteSpace(o.Especificacao) && !Core.Calculo.Tickers.EhOpcao(o.Ticker)
                    && _s.Ref.TickerPorNome(o.Especificacao) != o.Ticker)
                    _s.Ref.SalvarMapaUsuario(o.Especificacao, o.Ticker);
                foreach (var t in new[] { o.Ticker, o.OpcaoExercida }.Where(t => !string.IsNullOrWhiteSpace(t)))
                {
                    if (ativos.ContainsKey(t!)) continue;
                    // When the note text starts with "prazo ", the five characters after that
                    // prefix (indexes 6 to 10) are passed on as the due date for the new asset.
                    string? venc = o.Observacao?.StartsWith("prazo ") == true ? o.Observacao[6..11] : null;
                    var novo = ResolvedorTickers.SugerirAtivo(t!, _s.Ref, nota.DataPregao, venc);
                    _s.Carteira.SalvarAtivo(novo);
                    ativos[novo.Ticker] = novo;
                }
            }

            // Assets are saved before the note, so each ticker the note uses is already registered
            // when the note is stored.
            _s.Carteira.SalvarNota(nota);
            ln.Situacao = "Gravada";
            ln.Importar = false;
            gravadas++;
        }
        _s.Invalidar();
        Recarregar();
        // Same count as in the statement import: all assets of type `Acao` in the dictionary.
        var semClasse = ativos.Values.Count(a => a.Tipo == TipoAtivo.Acao);
        UiTheme.Info(this, $"{gravadas} nota(s) gravada(s)." + (semClasse > 0 ? $"\n\n{semClasse} ativo(s) sem classificação — confira em Ativos (F9)." : ""));
    }

    // ------------------------------------------------------------------ linhas da grade

    internal static string ChaveBmf(ResultadoBmf b) =>
        $"{b.Data:yyyyMMdd}|{b.NotaNumero}|{b.Corretora}|{b.ResultadoComum}|{b.ResultadoDayTrade}";

    /// <summary>
    /// Grid row for one parsed note; everything except `Importar`, `Situacao` and the broker name
    /// is read live from the underlying `NotaLida`.
    /// </summary>
    private sealed class LinhaNota
    {
        public required NotaLida Lida { get; init; }
        public string Arquivo => Lida.Nota.ArquivoOrigem ?? "";
        public string Numero => Lida.Nota.Numero;
        public DateTime Data => Lida.Nota.DataPregao;
        /// <summary>
        /// Writes directly to the parsed note, so a broker name edited in the grid is the one
        /// saved.
        /// </summary>
        public string Corretora { get => Lida.Nota.Corretora; set => Lida.Nota.Corretora = value; }
        public int Operacoes => Lida.Nota.Operacoes.Count;
        public decimal Custos => Lida.Nota.CustosTotais;
        /// <summary>
        /// With no difference value the text is "sem líquido"; otherwise it is "OK" when
        /// reconciled, or the difference, e.g. "difere 0,37".
        /// </summary>
        public string Conferencia => Lida.DiferencaConferencia.HasValue
            ? (Lida.Conferida ? "OK" : $"difere {Lida.DiferencaConferencia:N2}")
            : "sem líquido";
        /// <summary>
        /// Recounted on every read, so filling tickers in the operations grid updates it after a
        /// repaint.
        /// </summary>
        public int Pendentes => Lida.Nota.Operacoes.Count(o => string.IsNullOrWhiteSpace(o.Ticker));
        public bool Importar { get; set; } = true;
        public string Situacao { get; set; } = "";
    }

    /// <summary>
    /// Grid row for one operation, wrapping the `Operacao` itself so the editable ticker and option
    /// columns change the operation that will be saved.
    /// </summary>
    private sealed class LinhaOp
    {
        public required Operacao Op { get; init; }
        public string CV => Op.Lado == Lado.Compra ? "C" : "V";
        public string Mercado => Op.Mercado.ToString();
        public string Especificacao => Op.Especificacao ?? "";
        /// <summary>
        /// Input is normalized before it is stored, and null becomes an empty string, which still
        /// counts as pending.
        /// </summary>
        public string Ticker { get => Op.Ticker; set => Op.Ticker = Core.Calculo.Tickers.Normalizar(value ?? ""); }
        /// <summary>
        /// A blank entry clears the exercised option to null; anything else is normalized as an
        /// option code.
        /// </summary>
        public string Opcao { get => Op.OpcaoExercida!; set => Op.OpcaoExercida = string.IsNullOrWhiteSpace(value) ? null : Core.Calculo.Tickers.NormalizarOpcao(value); }
        public decimal Quantidade => Op.Quantidade;
        public decimal Preco => Op.Preco;
        public decimal Valor => Op.Valor;
        public decimal Custos => Op.Custos;
    }
}
