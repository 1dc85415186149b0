/*
 * Keeps a local SQLite store of exchange reference data and answers lookups against it. The
 * constructor opens the file and creates the tables. ImportarCotahist then fills instruments,
 * option series, name keys and monthly closes from the fixed-width COTAHIST text, which
 * BaixarCotahistAsync can download first. Instrumento, AtivoObjeto, TickerPorNome and
 * SalvarMapaUsuario read three in-memory dictionaries that Carregar loads on first use; each
 * successful import drops them so they reload. Opcao and Fechamento query the database directly,
 * and Chave builds the name key used both when importing names and when resolving them.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dados;
using static WelraFen.Core.Dados.Sql;
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Notas;

/// <summary>
/// Base de referência da B3 (COTAHIST + lista de ativos do negociado).
/// Serve para obter o CÓDIGO (ticker) quando o PDF da nota só traz o nome
/// (notas do Itaú/XP/BTG aglutinam a especificação), para excluir opções não
/// exercidas do IRPF e para o preço de mercado do exercício de opção.
/// </summary>
public sealed partial class ReferenciaB3 : IDisposable
{
    /// <summary>
    /// Single open connection shared by every query and by the import transaction; it is closed
    /// only in Dispose.
    /// </summary>
    private readonly SqliteConnection _cn;
    /// <summary>
    /// Each of the three caches stays null until Carregar runs, and ImportarCotahist sets them back
    /// to null after a commit.
    /// </summary>
    private Dictionary<string, InstrumentoB3>? _instr;   // ticker -> instrumento
    private Dictionary<string, string>?        _nomes;   // chave normalizada -> ticker
    /// <summary>
    /// Lookups use keys built by Chave. TickerPorNome also tries the raw uppercased, accent-free
    /// text, but SalvarMapaUsuario only writes Chave keys.
    /// </summary>
    private Dictionary<string, string>?        _usuario; // mapa "meus nomes" -> ticker

    public ReferenciaB3(string caminho)
    {
        // Creates the parent folder of the database path so opening the connection can create the
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho))!);
        // With pooling off, disposing the connection really closes the database file.
        _cn = new SqliteConnection($"Data Source={caminho};Pooling=False");
        _cn.Open();
        // Every table uses IF NOT EXISTS, so reopening an existing file keeps its data. Because
        // opcao is keyed by ticker plus vencimento, one ticker can hold a row per expiration.
        Exec(_cn, """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS instrumento (ticker TEXT PRIMARY KEY, nomres TEXT, especi TEXT, codbdi INTEGER, tpmerc INTEGER,
              strike TEXT, vencimento TEXT, isin TEXT, ultima_data TEXT);
            CREATE TABLE IF NOT EXISTS opcao (ticker TEXT NOT NULL, vencimento TEXT NOT NULL, nomres TEXT, especi TEXT, tpmerc INTEGER,
              strike TEXT, ultima_data TEXT, PRIMARY KEY(ticker, vencimento));
            CREATE TABLE IF NOT EXISTS nome_ticker (chave TEXT PRIMARY KEY, ticker TEXT NOT NULL, ultima_data TEXT);
            CREATE TABLE IF NOT EXISTS fechamento (ticker TEXT NOT NULL, data TEXT NOT NULL, preco TEXT NOT NULL, PRIMARY KEY(ticker, data));
            CREATE TABLE IF NOT EXISTS mapa_usuario (chave TEXT PRIMARY KEY, ticker TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS arquivo_importado (nome TEXT PRIMARY KEY, data TEXT);
            """);
    }

    public void Dispose() => _cn.Dispose();

    /// <summary>
    /// Counts rows in the database on each call rather than using the cache.
    /// </summary>
    public int TotalInstrumentos =>
        Convert.ToInt32(Cmd(_cn, "SELECT COUNT(*) FROM instrumento").ExecuteScalar());

    public List<string> ArquivosImportados() =>
        Query(_cn, "SELECT nome FROM arquivo_importado ORDER BY nome", r => Str(r, "nome"));

    // ------------------------------------------------------------------
    // Normalização do nome: tudo em maiúsculas, sem acento, sem pontuação.
    // Chave = tokens-base do nome + classe. Ex.: "PETROBRAS ON NM" e
    // "PETRÓLEO BRASILEIRO PETROBRAS - ON" -> "PETROBRAS|ON".
    // ------------------------------------------------------------------
    private static readonly Regex RxClasseCache = new(@"^(ON|PN[A-H]?|UNT|UNIT|CI|DR[N123E]|BDR|OR|PR|REC|DIR|BNS|CPA|TPR|PNR|ONR|PNV|ONP|PNP)$");
    /// <summary>
    /// The pattern is anchored, so a token counts as a class only when the whole token matches,
    /// e.g. "PNA" but not "PNAX".
    /// </summary>
    private static Regex RxClasse() => RxClasseCache;

    /// <summary>
    /// Decomposes to FormD, drops the combining marks and recomposes, e.g. "PETRÓLEO" becomes
    /// "PETROLEO".
    /// </summary>
    public static string SemAcento(string s)
    {
        string decomposto = s.Normalize(NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (char c in decomposto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    public static string Chave(string nome, string? especificacao = null)
    {
        string t = SemAcento($"{nome} {especificacao}".ToUpperInvariant());
        // Any character other than letters, digits, '/', '&', '.', '-' and space becomes a space.
        // A standalone hyphen therefore survives as its own token.
        t = Regex.Replace(t, @"[^A-Z0-9/&\.\- ]", " ");
        var toks = t.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Only the first class token counts, and everything after it is discarded. Example:
        // "PETROBRAS ON NM" gives tokens [PETROBRAS, ON, NM], idx 1, key "PETROBRAS|ON".
        int idx = toks.FindIndex(tk => RxClasse().IsMatch(tk));
        // When no token is a class, or the class is the very first token, the key is the joined
        // tokens with no '|' separator.
        if (idx <= 0) return string.Join(' ', toks);          // sem classe: usa o nome inteiro
        // "UNIT" is folded into "UNT" so both spellings yield the same key.
        string classe = toks[idx] == "UNIT" ? "UNT" : toks[idx];
        return string.Join(' ', toks.Take(idx)) + "|" + classe;
    }

    // ---------------- consultas ----------------

    private void Carregar()
    {
        // Loads only once; later calls reuse the dictionaries until an import clears them.
        if (_instr is not null) return;
        // Ticker lookups ignore case, while the name dictionaries compare keys exactly; their keys
        // are already uppercase.
        _instr = Query(_cn, "SELECT * FROM instrumento", r => new InstrumentoB3(
                Str(r, "ticker"), Str(r, "nomres"), Str(r, "especi"),
                (int)Long(r, "codbdi"), (int)Long(r, "tpmerc"),
                DecN(r, "strike"), DataN(r, "vencimento"), StrN(r, "isin")))
            .ToDictionary(i => i.Ticker, StringComparer.OrdinalIgnoreCase);
        _nomes = Query(_cn, "SELECT chave, ticker FROM nome_ticker", r => (Chave: Str(r, "chave"), Ticker: Str(r, "ticker")))
            .ToDictionary(x => x.Chave, x => x.Ticker);
        _usuario = Query(_cn, "SELECT chave, ticker FROM mapa_usuario", r => (Chave: Str(r, "chave"), Ticker: Str(r, "ticker"))).ToDictionary(x => x.Chave, x => x.Ticker);
    }

    public InstrumentoB3? Instrumento(string ticker)
    {
        Carregar();
        // The lookup goes through Tickers.Normalizar before it searches the cache.
        return _instr!.GetValueOrDefault(Tickers.Normalizar(ticker));
    }

    /// <summary>Série da opção com o primeiro vencimento a partir da data do negócio.</summary>
    public InstrumentoB3? Opcao(string ticker, DateTime dataNegocio) =>
        Query(_cn, "SELECT * FROM opcao WHERE ticker=$t AND vencimento>=$d ORDER BY vencimento LIMIT 1",
              r => new InstrumentoB3(Str(r, "ticker"), Str(r, "nomres"), Str(r, "especi"),
                  0, (int)Long(r, "tpmerc"), DecN(r, "strike"), DataN(r, "vencimento"), null),
              ("$t", Tickers.NormalizarOpcao(ticker)!), ("$d", Sql.FormatDate(dataNegocio.Date))).FirstOrDefault();

    /// <summary>
    /// Ativo-objeto de um ticker de OPÇÃO: troca a letra de série do final pelo
    /// sufixo padrão B3 (3=ON, 4=PN, 5=PNA, 6=PNB, 11=UNT/CI). Usa as classes
    /// que efetivamente existem no negociado; se a especificação (empresa) for
    /// conhecida e ambígua, ela desempata (ON vs PN etc.).
    /// </summary>
    public string? AtivoObjeto(string opcao, string? especificacaoOpcao)
    {
        // A ticker with no recognizable option root yields null before the database is touched.
        string? raiz = Tickers.RaizOpcao(Tickers.NormalizarOpcao(opcao)!);
        if (raiz is null) return null;
        // ordem de preferência pela especificação (primeiro token da especificacao_titulo)
        string prim = (especificacaoOpcao ?? "").ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // A known class maps to exactly one suffix. For any other first token, the suffixes are
        // tried in the order 3, 4, 11, 5, 6.
        string[] ordem = prim switch { "ON" => new[] { "3" }, "PN" => new[] { "4" }, "PNA" => new[] { "5" }, "PNB" => new[] { "6" },
                                       "UNT" or "CI" => new[] { "11" }, _ => new[] { "3", "4", "11", "5", "6" } };
        Carregar();
        foreach (var s in ordem)
            if (_instr!.ContainsKey(raiz + s)) return raiz + s;
        // With a single candidate, the ticker is returned even when no such instrument was
        // imported. Example: root "PETR" with "PN" gives "PETR4". With several candidates and none
        // present, the result is null.
        return ordem.Length == 1 ? raiz + ordem[0] : null;
    }

    /// <summary>Nome da nota (Especificação) -> código, quando a base confirma.</summary>
    public string? TickerPorNome(string especificacao)
    {
        // The lookup order is the user map by key, then the user map by raw text, then the
        // imported names, then the prefix match below. The first hit wins.
        Carregar();
        string chave = Chave(especificacao);
        if (_usuario!.TryGetValue(chave, out string? manual)) return manual;                       // "meu nome"
        if (_usuario.TryGetValue(SemAcento(especificacao.ToUpperInvariant().Trim()), out string? manualEx)) return manualEx;
        if (_nomes!.TryGetValue(chave, out string? t)) return t;
        // desempate por nome-fantasia coincidente com a raiz: "RIO BRAVO FDO INV IMOB"
        var partes = chave.Split('|');
        // The prefix match runs only when the key has a class and the name part is at least four
        // characters long.
        if (partes.Length == 2 && partes[0].Length >= 4)
        {
            string nome = partes[0];
            // The EndsWith test also guarantees that the key contains '|' before it is sliced. A
            // candidate must share the class and have a name that is a prefix of ours or has ours
            // as a prefix.
            var cand = _nomes.Where(kv => kv.Key.EndsWith("|" + partes[1]) &&
                                          (kv.Key.StartsWith(nome) || nome.StartsWith(kv.Key[..kv.Key.IndexOf('|')]))).Select(kv => kv.Value).Distinct().ToList();
            // An answer comes only when exactly one distinct ticker matches; zero or several
            // matches give null.
            if (cand.Count == 1) return cand[0];
        }
        return null;
    }

    /// <summary>Salva um nome->ticker escolhido pelo usuário (aprendizado).</summary>
    public void SalvarMapaUsuario(string especificacao, string ticker)
    {
        // Ensures _usuario is loaded so the in-memory update below has a dictionary to write to.
        Carregar();
        string chave = Chave(especificacao);
        // Upsert: saving the same name again replaces the earlier ticker.
        Exec(_cn, "INSERT INTO mapa_usuario(chave,ticker) VALUES($c,$t) ON CONFLICT(chave) DO UPDATE SET ticker=excluded.ticker",
                ("$c", chave), ("$t", Tickers.Normalizar(ticker)!));
        // Keeps the cache in step with the table, so the choice applies at once without a reload.
        _usuario![chave] = Tickers.Normalizar(ticker)!;
    }

    /// <summary>Fechamento mais recente de um ticker até a data informada.</summary>
    public decimal? Fechamento(string ticker, DateTime ate)
    {
        // Imports store one close per ticker per month, so this returns the last stored trading
        // day of a month on or before ate. The ticker is matched exactly as given.
        var precos = Query(_cn, "SELECT preco FROM fechamento WHERE ticker=$t AND data<=$d ORDER BY data DESC LIMIT 1",
            r => Dec(r, "preco"), ("$t", ticker), ("$d", ate.ToString("yyyy-MM-dd")));
        return precos.Count == 0 ? null : precos[0];
    }

    /// <summary>Classifica um instrumento pelo código e pela especificação (seção→grupo do IRPF).</summary>
    public static TipoAtivo Classificar(InstrumentoB3 i)
    {
        // The checks run in order and the first match decides. For example, an option whose spec
        // starts with "ON" is still classed as Opcao, because market type is tested first.
        string esp = i.Especificacao.ToUpperInvariant().Trim();
        string nom = i.NomeResumido.ToUpperInvariant();
        if (i.TipoMercado is 70 or 80) return TipoAtivo.Opcao;
        // CodBdi 12 always yields a fund type: Fiagro if the short name contains "FIAGRO",
        // otherwise Fii.
        if (i.CodBdi == 12) return nom.Contains("FIAGRO") ? TipoAtivo.Fiagro : TipoAtivo.Fii;
        if (esp.StartsWith("DR")) return TipoAtivo.Bdr;
        if (esp.StartsWith("UNT")) return TipoAtivo.Unit;
        if (esp.StartsWith("CI"))
        {
            // "AGRO" is tested before "FII"/"IMOB", so a name containing both counts as Fiagro.
            if (nom.Contains("FIAGRO") || nom.Contains("AGRO")) return TipoAtivo.Fiagro;
            if (nom.Contains("INFRA") || nom.Contains("FI-INFRA") || nom.Contains("FIINFRA")) return TipoAtivo.FiInfra;
            if (nom.Contains("FII") || nom.Contains("IMOB")) return TipoAtivo.Fii;
            if (i.CodBdi == 14) return TipoAtivo.Etf;   // cota de ETF (Índice/FIA)
            return TipoAtivo.Indefinido; // cotas de FI diversos/seguradoras → seção 4, verificar
        }
        // Prefix match, so "PNA", "PNB" and "ONR" also classify as Acao.
        if (Regex.IsMatch(esp, "^(ON|PN|OR|PR)")) return TipoAtivo.Acao;
        if (Regex.IsMatch(esp, "^(DIR|REC|BNS)")) return TipoAtivo.Direito;
        // When no market code or spec rule applies, the ticker text alone decides.
        return Tickers.ClassificarPeloCodigo(i.Ticker);
    }

    // ---------------- importação COTAHIST ----------------

    /// <summary>
    /// URL da série histórica anual da B3 (cotações diárias, layout fixo 245 colunas).
    /// </summary>
    public static string UrlCotahist(int ano) => $"https://bvmf.bmfbovespa.com.br/InstDados/SerHist/COTAHIST_A{ano}.ZIP";

    /// <summary>Baixa o COTAHIST do ano para a pasta informada. Devolve o caminho do .ZIP.</summary>
    public async Task<string> BaixarCotahistAsync(int ano, string pastaDestino, IProgress<string>? prog = null, CancellationToken ct = default)
    {
        // The saved file name matches the one in the download address, and File.Create below
        // overwrites an earlier download.
        Directory.CreateDirectory(pastaDestino);
        string destino = Path.Combine(pastaDestino, $"COTAHIST_A{ano}.ZIP");
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) WelraFen/1.0");
        prog?.Report($"Baixando série histórica B3 {ano}...");
        // Reading headers only lets the body stream to disk instead of being buffered in memory.
        using var resp = await http.GetAsync(UrlCotahist(ano), HttpCompletionOption.ResponseHeadersRead, ct);
        // A failed status throws here, before the destination file is created.
        resp.EnsureSuccessStatusCode();
        long? total = resp.Content.Headers.ContentLength;
        using var fs = File.Create(destino);
        using var s = await resp.Content.ReadAsStreamAsync(ct);
        var buf = new byte[65536]; long lido = 0; var ult = DateTime.MinValue;
        int n;
        while ((n = await s.ReadAsync(buf, ct)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n), ct);
            lido += n;
            // Progress is reported at most every 400 ms. With a known length it is a percentage,
            // e.g. 50 MB read of 100 MB gives 50%; otherwise it is megabytes read.
            if ((DateTime.Now - ult).TotalMilliseconds > 400 && prog is not null)
            { ult = DateTime.Now; prog.Report(total.HasValue ? $"Baixando B3 {ano}: {lido * 100 / total.Value}%" : $"Baixando B3 {ano}: {lido / 1024 / 1024} MB"); }
        }
        return destino;
    }

    /// <summary>Aceita o caminho do .ZIP (como baixado) ou do .TXT já extraído.</summary>
    public int ImportarCotahist(string arquivo, IProgress<string>? prog = null)
    {
        using Stream txt = AbrirTexto(arquivo, out var zip);
        // The text is decoded as Latin1.
        using var leitor = new StreamReader(txt, System.Text.Encoding.Latin1);
        // One explicit transaction covers the whole file, so a failure rolls back every row
        // written by this import.
        Exec(_cn, "BEGIN");
        int linhas = 0;
        try
        {
            // The WHERE on the upsert keeps the row with the latest trade date. Importing an older
            // year after a newer one therefore does not overwrite newer data; dates are compared
            // as yyyy-MM-dd text.
            using var insInstr = Cmd(_cn, """
                INSERT INTO instrumento(ticker,nomres,especi,codbdi,tpmerc,strike,vencimento,isin,ultima_data) VALUES($t,$n,$e,$b,$m,$s,$v,$i,$d)
                ON CONFLICT(ticker) DO UPDATE SET nomres=excluded.nomres,especi=excluded.especi,codbdi=excluded.codbdi,tpmerc=excluded.tpmerc,
                  strike=excluded.strike,vencimento=excluded.vencimento,isin=excluded.isin,ultima_data=excluded.ultima_data
                WHERE excluded.ultima_data >= instrumento.ultima_data
                """);
            // Parameters are created once here and only their values change per row, so each
            // statement is reused rather than rebuilt.
            foreach (var par in new[] { "$t", "$n", "$e", "$b", "$m", "$s", "$v", "$i", "$d" }) insInstr.Parameters.Add(new SqliteParameter(par, DBNull.Value));
            using var insOpc = Cmd(_cn, """
                INSERT INTO opcao(ticker,vencimento,nomres,especi,tpmerc,strike,ultima_data) VALUES($t,$v,$n,$e,$m,$s,$d)
                ON CONFLICT(ticker,vencimento) DO UPDATE SET nomres=excluded.nomres,especi=excluded.especi,strike=excluded.strike,ultima_data=excluded.ultima_data
                WHERE excluded.ultima_data >= opcao.ultima_data
                """);
            foreach (var par in new[] { "$t", "$v", "$n", "$e", "$m", "$s", "$d" }) insOpc.Parameters.Add(new SqliteParameter(par, DBNull.Value));
            using var insNome = Cmd(_cn, """
                INSERT INTO nome_ticker(chave,ticker,ultima_data) VALUES($c,$t,$d)
                ON CONFLICT(chave) DO UPDATE SET ticker=excluded.ticker, ultima_data=excluded.ultima_data WHERE excluded.ultima_data >= nome_ticker.ultima_data
                """);
            foreach (var par in new[] { "$c", "$t", "$d" }) insNome.Parameters.Add(new SqliteParameter(par, DBNull.Value));
            using var insFech = Cmd(_cn, "INSERT OR REPLACE INTO fechamento(ticker,data,preco) VALUES($t,$d,$p)");
            foreach (var par in new[] { "$t", "$d", "$p" }) insFech.Parameters.Add(new SqliteParameter(par, DBNull.Value));
            // último fechamento de cada mês por ticker
            var melhorFech = new Dictionary<(string Ticker, int Ym), (DateTime Data, decimal Preco)>();

            string? lin;
            while ((lin = leitor.ReadLine()) is not null)
            {
                // Only records that start with "01" and are at least 245 characters long are
                // parsed; all other lines are skipped without being counted.
                if (lin.Length < 245 || !lin.StartsWith("01")) continue;
                DateTime data = DateTime.ParseExact(lin.Substring(2, 8), "yyyyMMdd", CultureInfo.InvariantCulture);
                int codBdi = int.Parse(lin.Substring(10, 2));
                string ticker = lin.Substring(12, 12).Trim();
                int tpmerc = int.Parse(lin.Substring(24, 3));
                string nomres = lin.Substring(27, 12).Trim();
                string especi = lin.Substring(39, 10).Trim();
                // The price fields carry two implied decimals, e.g. "0000000002801" becomes 28.01.
                decimal preult = decimal.Parse(lin.Substring(108, 13), CultureInfo.InvariantCulture) / 100m;
                decimal striki = decimal.Parse(lin.Substring(188, 13), CultureInfo.InvariantCulture) / 100m;
                string venc = lin.Substring(202, 8);
                int fator = int.Parse(lin.Substring(210, 7));
                string isin = lin.Substring(230, 12).Trim();
                bool ehAcao = tpmerc is 10 or 20 or 70 or 80;        // a vista/fracionário/opções
                if (!ehAcao) continue;
                // Market type 20 is counted in the total but nothing is stored for it.
                if (tpmerc == 20) { linhas++; continue; }            // mercado fracionário: descarta
                // An option row whose expiry is "99991231" gets no expiry date, so it goes to
                // instrumento instead of opcao.
                DateTime? vencD = (tpmerc is 70 or 80) && venc != "99991231" ? DateTime.ParseExact(venc, "yyyyMMdd", CultureInfo.InvariantCulture) : null;
                string dataS = data.ToString("yyyy-MM-dd");

                if (vencD is not null)
                {
                    insOpc.Parameters["$t"].Value = ticker; insOpc.Parameters["$v"].Value = Sql.FormatDate(vencD)!;
                    insOpc.Parameters["$n"].Value = nomres; insOpc.Parameters["$e"].Value = especi;
                    insOpc.Parameters["$m"].Value = tpmerc; insOpc.Parameters["$s"].Value = Sql.FormatDecimal(striki); insOpc.Parameters["$d"].Value = dataS;
                    insOpc.ExecuteNonQuery();
                }
                else
                {
                    insInstr.Parameters["$t"].Value = ticker; insInstr.Parameters["$n"].Value = nomres;
                    insInstr.Parameters["$e"].Value = especi; insInstr.Parameters["$b"].Value = codBdi;
                    insInstr.Parameters["$m"].Value = tpmerc; insInstr.Parameters["$s"].Value = tpmerc is 70 or 80 ? Sql.FormatDecimal(striki) : DBNull.Value;
                    insInstr.Parameters["$v"].Value = vencD is null ? DBNull.Value : Sql.FormatDate(vencD)!;
                    insInstr.Parameters["$i"].Value = isin; insInstr.Parameters["$d"].Value = dataS;
                    insInstr.ExecuteNonQuery();

                    // Name keys and closes are recorded only for market type 10.
                    if (tpmerc == 10) // nome B3: chave derivada da própria especificação
                    {
                        insNome.Parameters["$c"].Value = Chave(nomres, especi); insNome.Parameters["$t"].Value = ticker; insNome.Parameters["$d"].Value = dataS;
                        insNome.ExecuteNonQuery();

                        // fechamento: guarda o último pregão de cada mês.
                        // Na B3, quando o fator deixa de ser "1", o PREULT vem em "preço por lote" (ex.: 28,01 para
                        // METC3 com fator 28) — dividimos pelo fator para ficar "por ação", na mesma base de custo do IRPF.
                        var chaveF = (ticker, data.Year * 100 + data.Month);
                        // The key packs year and month, e.g. 15 May 2023 becomes 202305. Using >=
                        // lets a later row for the same or a later day replace the stored close.
                        if (!melhorFech.TryGetValue(chaveF, out var atual) || data >= atual.Data)
                            melhorFech[chaveF] = (data, fator > 1 ? preult / fator : preult);
                    }
                }
                // The counter includes market type 20 rows. Progress is reported every 100,000
                // counted rows.
                if (++linhas % 100000 == 0 && prog is not null) prog.Report($"Importando {Path.GetFileName(arquivo)}: {linhas:N0} linhas...");
            }

            // Monthly closes are written only after the whole file has been read, one row per
            // ticker and month.
            foreach (var ((t, _), (d, p)) in melhorFech)
            {
                insFech.Parameters["$t"].Value = t; insFech.Parameters["$d"].Value = Sql.FormatDate(d)!; insFech.Parameters["$p"].Value = Sql.FormatDecimal(p);
                insFech.ExecuteNonQuery();
            }
            // Records the file name, so ArquivosImportados lists it; re-importing the same file
            // just refreshes the row.
            Exec(_cn, "INSERT OR REPLACE INTO arquivo_importado(nome,data) VALUES($n,$d)", ("$n", Path.GetFileName(arquivo)), ("$d", DateTime.Now.ToString("s")));
            Exec(_cn, "COMMIT");
        }
        catch { Exec(_cn, "ROLLBACK"); throw; }
        finally { zip?.Dispose(); }
        // Runs only after a successful commit; clearing the caches makes the next lookup reload
        // the new data.
        _instr = null; _nomes = null; _usuario = null;
        prog?.Report($"{Path.GetFileName(arquivo)}: {linhas:N0} linhas importadas.");
        return linhas;
    }

    /// <summary>
    /// The choice between ZIP and text is based only on the ".zip" extension.
    /// </summary>
    private static Stream AbrirTexto(string arquivo, out ZipArchive? zip)
    {
        zip = null;
        if (arquivo.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            zip = ZipFile.OpenRead(arquivo);
            // Opens the first non-empty entry. The archive is handed back through zip because the
            // entry stream depends on it, and ImportarCotahist disposes it in its finally block.
            return zip.Entries.First(x => x.Length > 0).Open();
        }
        return File.OpenRead(arquivo);
    }
}
