/*
 * Keeps one investor's portfolio in a single SQLite file and feeds it to the tax calculation. The
 * private constructor opens one unpooled connection, turns on WAL and foreign keys, and runs
 * Migrar, which creates any missing tables, adds newer columns to older files and records the
 * schema version; Criar and Abrir wrap it with file-existence checks. Most entities have a Salvar
 * method that inserts when Id is 0 and writes the new key back onto the object, or updates
 * otherwise, plus a list reader and a delete. Dados loads every table and the apuração settings
 * into one DadosCarteira, which Apurar passes first to MotorPosicoes and then to ApuracaoMensal.
 */
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using Microsoft.Data.Sqlite;

namespace WelraFen.Core.Dados;

/// <summary>
/// Repositório SQLite de uma carteira do WelraFen.
/// A carteira é um arquivo .hirpf (um por CPF) contendo todas as notas, operações,
/// ativos e eventos do investidor. Backup = copiar o arquivo (a qualquer momento, a
/// conexão roda em WAL e o "Backup" da API do SQLite é consistente).
/// </summary>
public sealed class Carteira : IDisposable
{
    public const string Extensao = ".hirpf";
    /// <summary>
    /// Migrar writes this value to the config key "schema" on every open, after all column
    /// additions have run; nothing in this class reads it back.
    /// </summary>
    private const int VersaoSchema = 1;

    /// <summary>
    /// Separators accepted when splitting the list values kept in config; combined with
    /// RemoveEmptyEntries, a value such as "a, b\n" yields exactly two entries, whatever mix of
    /// commas, semicolons, spaces or line breaks separates them.
    /// </summary>
    private static readonly char[] SepLista = { ',', ';', '\n', '\r', ' ', '\t' };

    /// <summary>
    /// The only connection, owned by this instance: the constructor opens it, Dispose closes it,
    /// and every method shares it. This is why the BEGIN/COMMIT in SalvarNota covers every
    /// statement issued through it in between.
    /// </summary>
    private readonly SqliteConnection _cn;
    public string Caminho { get; }

    private Carteira(string caminho)
    {
        Caminho = caminho;
        // With pooling off, disposing the connection closes the file itself instead of returning
        // the handle to a pool.
        _cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = caminho, Pooling = false }.ToString());
        _cn.Open();
        try
        {
            // foreign_keys is a per-connection setting in SQLite, so it must be set on each open.
            // Without it, the ON DELETE CASCADE from nota to operacao would not fire, and
            // ExcluirNota would leave the note's operations behind.
            Sql.Exec(_cn, "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;");
            Migrar();
        }
        catch { _cn.Dispose(); throw; }
    }

    public static Carteira Criar(string caminho, string nome, string cpf)
    {
        // Criar only starts new files. Because SQLite opens an existing file without complaint,
        // this check is what stops Criar from overwriting the name and CPF of an existing
        // portfolio.
        if (File.Exists(caminho)) throw new IOException("Já existe uma carteira neste arquivo.");
        // GetFullPath makes a bare file name resolve against the current directory, so
        // GetDirectoryName has a folder to create. CreateDirectory does nothing if the folder
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho))!);
        var c = new Carteira(caminho);
        c.SetConfig("nome", nome);
        // Only the digits of the CPF are kept, so "123.456.789-09" is stored as "12345678909" no
        // matter how it was typed.
        c.SetConfig("cpf", new string(cpf.Where(char.IsDigit).ToArray()));
        // The "s" format gives local time as yyyy-MM-ddTHH:mm:ss, with no offset.
        c.SetConfig("criada_em", DateTime.Now.ToString("s"));
        return c;
    }

    public static Carteira Abrir(string caminho)
    {
        // This check is needed because SQLite's default open mode would silently create an empty
        // database for a missing path.
        if (!File.Exists(caminho)) throw new FileNotFoundException("Carteira não encontrada.", caminho);
        return new Carteira(caminho);
    }

    /// <summary>
    /// The connection is disposed first. ClearAllPools then releases pooled handles for any other
    /// pooled connections in the process.
    /// </summary>
    public void Dispose() { _cn.Dispose(); SqliteConnection.ClearAllPools(); }

    // --------------------------------------------------------------- schema

    public string Nome => GetConfig("nome") ?? Path.GetFileNameWithoutExtension(Caminho);
    /// <summary>
    /// Cpf returns an empty string when the key is missing. Nome, just above, falls back to the
    /// file name without its extension.
    /// </summary>
    public string Cpf => GetConfig("cpf") ?? "";

    /// <summary>
    /// Runs on every open. The IF NOT EXISTS statements make it repeatable on a file that is
    /// already current, and the GarantirColuna calls bring older files up to the same columns.
    /// </summary>
    private void Migrar()
    {
        // Money and quantity columns are TEXT written through Sql.FormatDecimal. The UNIQUE key on
        // nota matches the three fields that NotaExiste checks. saldo_inicial's CHECK (id = 1)
        // allows a single row, and darf_pago's unique competencia is the conflict target for
        // SalvarDarfPago's upsert.
        Sql.Exec(_cn, """
            CREATE TABLE IF NOT EXISTS config (chave TEXT PRIMARY KEY, valor TEXT);
            CREATE TABLE IF NOT EXISTS nota (
                id INTEGER PRIMARY KEY AUTOINCREMENT, numero TEXT NOT NULL, data_pregao TEXT NOT NULL, data_liquidacao TEXT,
                corretora TEXT NOT NULL, cnpj TEXT, arquivo TEXT,
                taxa_liquidacao TEXT, taxa_registro TEXT, taxa_termo TEXT, taxa_ana TEXT, emolumentos TEXT, corretagem TEXT,
                iss TEXT, outros TEXT, custodia TEXT, irrf_operacoes TEXT, irrf_daytrade TEXT, liquido TEXT,
                UNIQUE(numero, data_pregao, corretora));
            CREATE TABLE IF NOT EXISTS operacao (
                id INTEGER PRIMARY KEY AUTOINCREMENT, nota_id INTEGER REFERENCES nota(id) ON DELETE CASCADE, seq INTEGER NOT NULL DEFAULT 0,
                data TEXT NOT NULL, corretora TEXT NOT NULL, ticker TEXT NOT NULL, lado TEXT NOT NULL, mercado INTEGER NOT NULL,
                quantidade TEXT NOT NULL, preco TEXT NOT NULL, custos TEXT NOT NULL, opcao_exercida TEXT, especificacao TEXT, observacao TEXT,
                taxa_btc TEXT NOT NULL DEFAULT '0', deduzir_btc INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS ix_op_data ON operacao(data);
            CREATE INDEX IF NOT EXISTS ix_op_ticker ON operacao(ticker);
            CREATE TABLE IF NOT EXISTS ativo (
                ticker TEXT PRIMARY KEY, tipo INTEGER NOT NULL, nome TEXT, cnpj TEXT, tipo_opcao INTEGER NOT NULL DEFAULT 0,
                ativo_objeto TEXT, strike TEXT, vencimento TEXT);
            CREATE TABLE IF NOT EXISTS evento (
                id INTEGER PRIMARY KEY AUTOINCREMENT, tipo INTEGER NOT NULL, data TEXT NOT NULL, ticker TEXT NOT NULL,
                ticker_destino TEXT, fator TEXT NOT NULL, valor_unitario TEXT NOT NULL, descricao TEXT);
            CREATE TABLE IF NOT EXISTS posicao_inicial (
                id INTEGER PRIMARY KEY AUTOINCREMENT, data TEXT NOT NULL, ticker TEXT NOT NULL, quantidade TEXT NOT NULL, custo_total TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS saldo_inicial (
                id INTEGER PRIMARY KEY CHECK (id = 1), data TEXT NOT NULL, prejuizo_comum TEXT, prejuizo_daytrade TEXT, prejuizo_fii TEXT, imposto_acumulado TEXT);
            CREATE TABLE IF NOT EXISTS provento (
                id INTEGER PRIMARY KEY AUTOINCREMENT, data_pagamento TEXT NOT NULL, ticker TEXT NOT NULL, tipo INTEGER NOT NULL,
                valor_bruto TEXT NOT NULL, ir_retido TEXT NOT NULL, cnpj TEXT);
            CREATE TABLE IF NOT EXISTS darf_pago (
                id INTEGER PRIMARY KEY AUTOINCREMENT, competencia TEXT NOT NULL UNIQUE, data_pagamento TEXT NOT NULL,
                principal TEXT NOT NULL, multa TEXT NOT NULL, juros TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS resultado_bmf (
                id INTEGER PRIMARY KEY AUTOINCREMENT, data TEXT NOT NULL, corretora TEXT, nota TEXT, mercadoria TEXT,
                resultado_comum TEXT NOT NULL, resultado_daytrade TEXT NOT NULL, irrf_comum TEXT NOT NULL, irrf_daytrade TEXT NOT NULL);
            """);
        // Migração incremental: bancos antigos ganham as colunas novas.
        GarantirColuna("evento", "quantidade_ajuste", "TEXT");
        // The evento column above is missing from CREATE TABLE, so it is added even to newly
        // created files. taxa_btc and deduzir_btc are already in CREATE TABLE, so these two calls
        // only change files created before those columns existed.
        GarantirColuna("operacao", "taxa_btc", "TEXT NOT NULL DEFAULT '0'");
        // SQLite's ALTER TABLE ADD COLUMN rejects NOT NULL without a non-null default. The default
        // also gives rows that already exist the value 0.
        GarantirColuna("operacao", "deduzir_btc", "INTEGER NOT NULL DEFAULT 0");
        SetConfig("schema", VersaoSchema.ToString());
    }

    private void GarantirColuna(string tabela, string coluna, string definicao)
    {
        var existe = Sql.Query(_cn, $"PRAGMA table_info({tabela})", r => Sql.Str(r, "name")).Any(n => string.Equals(n, coluna, StringComparison.OrdinalIgnoreCase));
        if (!existe) Sql.Exec(_cn, $"ALTER TABLE {tabela} ADD COLUMN {coluna} {definicao}");
    }

    // --------------------------------------------------------------- config

    public string? GetConfig(string k) => Sql.Query(_cn, "SELECT valor FROM config WHERE chave=$k", r => Sql.StrN(r, "valor"), ("$k", k)).FirstOrDefault();
    /// <summary>
    /// This is an upsert keyed by chave, so setting an existing key replaces its value. GetConfig,
    /// above, returns null when the key is absent because FirstOrDefault runs over an empty result.
    /// </summary>
    public void SetConfig(string k, string v) => Sql.Exec(_cn, "INSERT INTO config(chave,valor) VALUES($k,$v) ON CONFLICT(chave) DO UPDATE SET valor=excluded.valor", ("$k", k), ("$v", v));

    /// <summary>Configurações de apuração (feriados municipais e ações isentas PME do Art. 26, XIX)
    /// persistidas na carteira.</summary>
    public ConfigApuracao ConfigApuracao()
    {
        // Only exact yyyy-MM-dd strings parse; anything else becomes null and is dropped by the
        // Where below. A value written as dd/MM/yyyy is therefore ignored silently rather than
        // raising an error.
        static DateTime? Parse(string? s) => DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d.Date : null;
        var feriados = (GetConfig("feriados_municipais") ?? "").Split(SepLista, StringSplitOptions.RemoveEmptyEntries)
            .Select(Parse).Where(d => d.HasValue).Select(d => d!.Value).ToHashSet();
        // A missing key gives an empty string, so both sets come out empty rather than null. The
        // ticker set compares case-insensitively.
        var pme = (GetConfig("acoes_isentas_pme") ?? "").Split(SepLista, StringSplitOptions.RemoveEmptyEntries)
            .Select(Tickers.Normalizar).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The fixed date is used both when the key is missing and when its value fails to parse.
        var limite = Parse(GetConfig("pme_limite_venda")) ?? new DateTime(2023, 12, 31);
        return new ConfigApuracao { FeriadosMunicipais = feriados, AcoesIsentasPme = pme, PmeLimiteVenda = limite };
    }

    /// <summary>
    /// Each date loses its time of day. Duplicates are removed and the dates are sorted; for
    /// yyyy-MM-dd strings, text order equals date order. They are joined with commas, which
    /// ConfigApuracao splits again using SepLista.
    /// </summary>
    public void SalvarFeriadosMunicipais(IEnumerable<DateTime> datas)
        => SetConfig("feriados_municipais", string.Join(",", datas.Select(d => d.ToString("yyyy-MM-dd")).Distinct().OrderBy(x => x)));

    public void SalvarAcoesIsentasPme(IEnumerable<string> tickers, DateTime limiteVenda)
    {
        // Tickers that normalize to an empty string are dropped before saving. The list and the
        // limit date are written as two separate upserts.
        SetConfig("acoes_isentas_pme", string.Join(",", tickers.Select(Tickers.Normalizar).Where(t => t.Length > 0).Distinct()));
        SetConfig("pme_limite_venda", limiteVenda.ToString("yyyy-MM-dd"));
    }

    // --------------------------------------------------------------- notas

    public bool NotaExiste(Nota n) => Sql.Query(_cn, "SELECT 1 FROM nota WHERE numero=$n AND data_pregao=$d AND corretora=$c",
        _ => 1, ("$n", n.Numero), ("$d", Sql.FormatDate(n.DataPregao)), ("$c", n.Corretora)).Count > 0;

    /// <summary>
    /// Returns the note's id, which is also written onto n. For a new note, the id comes from the
    /// insert.
    /// </summary>
    public long SalvarNota(Nota n)
    {
        // The note header and all its operations are written in one transaction. If any insert
        // fails, the rollback leaves the previous version of the note intact rather than half of
        // it. A new note that is rolled back drops the id it was given, so a retry inserts it again.
        var nova = n.Id == 0;
        // This is an explicit BEGIN on the shared connection. SQLite does not allow nested BEGIN,
        // so SalvarNota must not be called while another transaction is open on this connection.
        Sql.Exec(_cn, "BEGIN");
        try
        {
            SalvarNotaInterno(n);
            Sql.Exec(_cn, "COMMIT");
        }
        catch { Sql.Exec(_cn, "ROLLBACK"); if (nova) n.Id = 0; throw; }
        return n.Id;
    }

    private void SalvarNotaInterno(Nota n)
    {
        // One parameter set serves both the INSERT and the UPDATE below. Dates and decimals go
        // through the same Sql formatters that the readers in Notas parse back.
        var ps = new[]
        {
            ("$numero", (object?)n.Numero), ("$dp", Sql.FormatDate(n.DataPregao)), ("$dl", Sql.FormatDate(n.DataLiquidacao)), ("$corretora", n.Corretora),
            ("$cnpj", n.CnpjCorretora), ("$arq", n.ArquivoOrigem), ("$tl", Sql.FormatDecimal(n.TaxaLiquidacao)), ("$tr", Sql.FormatDecimal(n.TaxaRegistro)),
            ("$tt", Sql.FormatDecimal(n.TaxaTermoOpcoes)), ("$ta", Sql.FormatDecimal(n.TaxaAna)), ("$em", Sql.FormatDecimal(n.Emolumentos)), ("$co", Sql.FormatDecimal(n.Corretagem)),
            ("$iss", Sql.FormatDecimal(n.Iss)), ("$ou", Sql.FormatDecimal(n.OutrosCustos)), ("$cu", Sql.FormatDecimal(n.TaxaCustodia)), ("$irop", Sql.FormatDecimal(n.IrrfOperacoes)),
            ("$irdt", Sql.FormatDecimal(n.IrrfDayTrade)), ("$liq", Sql.FormatDecimal(n.LiquidoNota)), ("$id", n.Id),
        };
        if (n.Id == 0)
        {
            n.Id = Sql.Insert(_cn, """
                INSERT INTO nota(numero,data_pregao,data_liquidacao,corretora,cnpj,arquivo,taxa_liquidacao,taxa_registro,taxa_termo,taxa_ana,
                  emolumentos,corretagem,iss,outros,custodia,irrf_operacoes,irrf_daytrade,liquido)
                VALUES($numero,$dp,$dl,$corretora,$cnpj,$arq,$tl,$tr,$tt,$ta,$em,$co,$iss,$ou,$cu,$irop,$irdt,$liq)
                """, ps);
        }
        else
        {
            Sql.Exec(_cn, """
                UPDATE nota SET numero=$numero,data_pregao=$dp,data_liquidacao=$dl,corretora=$corretora,cnpj=$cnpj,arquivo=$arq,taxa_liquidacao=$tl,
                  taxa_registro=$tr,taxa_termo=$tt,taxa_ana=$ta,emolumentos=$em,corretagem=$co,iss=$iss,outros=$ou,custodia=$cu,
                  irrf_operacoes=$irop,irrf_daytrade=$irdt,liquido=$liq WHERE id=$id
                """, ps);
            // An update does not merge operations. All of the note's stored operations are deleted
            // here and the current list is inserted again below, so their ids change on every
            // save.
            Sql.Exec(_cn, "DELETE FROM operacao WHERE nota_id=$id", ("$id", n.Id));
        }
        // Ratear runs before the operations are written, so whatever it sets on them is persisted
        // together with the note.
        RateioCustos.Ratear(n);
        foreach (var o in n.Operacoes)
        {
            // Each operation is forced to take the note's id, trading date and broker, overriding
            // its own values. Setting Id to 0 makes SalvarOperacao insert a new row.
            o.NotaId = n.Id; o.Data = n.DataPregao; o.Corretora = n.Corretora; o.Id = 0;
            SalvarOperacao(o);
        }
    }

    /// <summary>
    /// The note's operations are removed through ON DELETE CASCADE, which works only because
    /// foreign_keys was enabled in the constructor.
    /// </summary>
    public void ExcluirNota(long id) => Sql.Exec(_cn, "DELETE FROM nota WHERE id=$id", ("$id", id));

    public List<Nota> Notas(bool comOperacoes = true)
    {
        // Notes come out in trading-date order. Notes from the same date keep their insertion
        // order through id.
        var ns = Sql.Query(_cn, "SELECT * FROM nota ORDER BY data_pregao, id", r => new Nota
        {
            Id = Sql.Long(r, "id"), Numero = Sql.Str(r, "numero"), DataPregao = Sql.Data(r, "data_pregao"), DataLiquidacao = Sql.DataN(r, "data_liquidacao"),
            Corretora = Sql.Str(r, "corretora"), CnpjCorretora = Sql.StrN(r, "cnpj"), ArquivoOrigem = Sql.StrN(r, "arquivo"),
            TaxaLiquidacao = Sql.Dec(r, "taxa_liquidacao"), TaxaRegistro = Sql.Dec(r, "taxa_registro"), TaxaTermoOpcoes = Sql.Dec(r, "taxa_termo"),
            TaxaAna = Sql.Dec(r, "taxa_ana"), Emolumentos = Sql.Dec(r, "emolumentos"), Corretagem = Sql.Dec(r, "corretagem"), Iss = Sql.Dec(r, "iss"),
            OutrosCustos = Sql.Dec(r, "outros"), TaxaCustodia = Sql.Dec(r, "custodia"), IrrfOperacoes = Sql.DecN(r, "irrf_operacoes"),
            IrrfDayTrade = Sql.DecN(r, "irrf_daytrade"), LiquidoNota = Sql.DecN(r, "liquido"),
        });
        if (comOperacoes)
        {
            // All operations are loaded in one query and grouped by note, instead of running one
            // query per note. Operations with no NotaId are left out of every note.
            var ops = Operacoes().Where(o => o.NotaId.HasValue).GroupBy(o => o.NotaId!.Value).ToDictionary(g => g.Key, g => g.ToList());
            // A note with no stored operations gets an empty list, never null.
            foreach (var n in ns) n.Operacoes = ops.GetValueOrDefault(n.Id) ?? new List<Operacao>();
        }
        return ns;
    }

    // ----------------------------------------------------------- operações

    public void SalvarOperacao(Operacao o)
    {
        // The side is stored as the character whose code is the Lado enum value. Operacoes maps
        // "C" back to Compra and any other letter to Venda, so the enum values and that check must
        // agree.
        var ps = new[]
        {
            ("$nota", (object?)o.NotaId), ("$seq", o.Sequencia), ("$data", Sql.FormatDate(o.Data)), ("$corr", o.Corretora), ("$tk", Tickers.Normalizar(o.Ticker)),
            ("$lado", ((char)(int)o.Lado).ToString()), ("$merc", (int)o.Mercado), ("$q", Sql.FormatDecimal(o.Quantidade)), ("$p", Sql.FormatDecimal(o.Preco)),
            ("$c", Sql.FormatDecimal(o.Custos)), ("$opc", o.OpcaoExercida), ("$esp", o.Especificacao), ("$obs", o.Observacao),
            ("$btc", Sql.FormatDecimal(o.TaxaBtc)), ("$dedbtc", o.DeduzirBtc ? 1 : 0), ("$id", o.Id),
        };
        // Id 0 means the operation is not stored yet, and the insert assigns it a new id. Any
        // other id updates that row in place, including which note it belongs to.
        if (o.Id == 0)
            o.Id = Sql.Insert(_cn, """
                INSERT INTO operacao(nota_id,seq,data,corretora,ticker,lado,mercado,quantidade,preco,custos,opcao_exercida,especificacao,observacao,taxa_btc,deduzir_btc)
                VALUES($nota,$seq,$data,$corr,$tk,$lado,$merc,$q,$p,$c,$opc,$esp,$obs,$btc,$dedbtc)
                """, ps);
        else
            Sql.Exec(_cn, """
                UPDATE operacao SET nota_id=$nota,seq=$seq,data=$data,corretora=$corr,ticker=$tk,lado=$lado,mercado=$merc,quantidade=$q,
                  preco=$p,custos=$c,opcao_exercida=$opc,especificacao=$esp,observacao=$obs,taxa_btc=$btc,deduzir_btc=$dedbtc WHERE id=$id
                """, ps);
    }

    public void ExcluirOperacao(long id) => Sql.Exec(_cn, "DELETE FROM operacao WHERE id=$id", ("$id", id));

    /// <summary>
    /// In SQLite, NULL sorts first, so on a given day standalone operations (with no note) come
    /// before operations from notes. Within a note, operations follow seq, then id.
    /// </summary>
    public List<Operacao> Operacoes() => Sql.Query(_cn, "SELECT * FROM operacao ORDER BY data, nota_id, seq, id", r => new Operacao
    {
        Id = Sql.Long(r, "id"), NotaId = Sql.LongN(r, "nota_id"), Sequencia = (int)Sql.Long(r, "seq"), Data = Sql.Data(r, "data"),
        Corretora = Sql.Str(r, "corretora"), Ticker = Sql.Str(r, "ticker"), Lado = Sql.Str(r, "lado") == "C" ? Lado.Compra : Lado.Venda,
        Mercado = (Mercado)Sql.Long(r, "mercado"), Quantidade = Sql.Dec(r, "quantidade"), Preco = Sql.Dec(r, "preco"), Custos = Sql.Dec(r, "custos"),
        OpcaoExercida = Sql.StrN(r, "opcao_exercida"), Especificacao = Sql.StrN(r, "especificacao"), Observacao = Sql.StrN(r, "observacao"),
        TaxaBtc = Sql.Dec(r, "taxa_btc"), DeduzirBtc = Sql.Long(r, "deduzir_btc") != 0,
    });

    // --------------------------------------------------------------- ativos

    public Dictionary<string, Ativo> Ativos() => Sql.Query(_cn, "SELECT * FROM ativo", r => new Ativo
    {
        Ticker = Sql.Str(r, "ticker"), Tipo = (TipoAtivo)Sql.Long(r, "tipo"), Nome = Sql.StrN(r, "nome"), Cnpj = Sql.StrN(r, "cnpj"),
        TipoOpcao = (TipoOpcao)Sql.Long(r, "tipo_opcao"), AtivoObjeto = Sql.StrN(r, "ativo_objeto"), Strike = Sql.DecN(r, "strike"), Vencimento = Sql.DataN(r, "vencimento"),
    }).ToDictionary(a => a.Ticker, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The ticker is the key, so saving an existing ticker after normalization overwrites every
    /// other column. Ativos reads rows back into a dictionary that ignores case.
    /// </summary>
    public void SalvarAtivo(Ativo a) => Sql.Exec(_cn, """
        INSERT INTO ativo(ticker,tipo,nome,cnpj,tipo_opcao,ativo_objeto,strike,vencimento) VALUES($t,$tipo,$nome,$cnpj,$to,$obj,$strike,$venc)
        ON CONFLICT(ticker) DO UPDATE SET tipo=excluded.tipo,nome=excluded.nome,cnpj=excluded.cnpj,tipo_opcao=excluded.tipo_opcao,
          ativo_objeto=excluded.ativo_objeto,strike=excluded.strike,vencimento=excluded.vencimento
        """, ("$t", Tickers.Normalizar(a.Ticker)), ("$tipo", (int)a.Tipo), ("$nome", a.Nome), ("$cnpj", a.Cnpj), ("$to", (int)a.TipoOpcao),
        ("$obj", a.AtivoObjeto), ("$strike", Sql.FormatDecimal(a.Strike)), ("$venc", Sql.FormatDate(a.Vencimento)));

    // --------------------------------------------------------------- eventos

    public List<EventoCorporativo> Eventos() => Sql.Query(_cn, "SELECT * FROM evento ORDER BY data, id", r => new EventoCorporativo
    {
        Id = Sql.Long(r, "id"), Tipo = (TipoEvento)Sql.Long(r, "tipo"), Data = Sql.Data(r, "data"), Ticker = Sql.Str(r, "ticker"),
        TickerDestino = Sql.StrN(r, "ticker_destino"), Fator = Sql.Dec(r, "fator"), ValorUnitario = Sql.Dec(r, "valor_unitario"),
        QuantidadeAjuste = Sql.DecN(r, "quantidade_ajuste"), Descricao = Sql.StrN(r, "descricao"),
    });

    public void SalvarEvento(EventoCorporativo e)
    {
        var ps = new[]
        {
            ("$tipo", (object?)(int)e.Tipo), ("$data", Sql.FormatDate(e.Data)), ("$t", Tickers.Normalizar(e.Ticker)),
            ("$td", string.IsNullOrWhiteSpace(e.TickerDestino) ? null : Tickers.Normalizar(e.TickerDestino)),
            ("$f", Sql.FormatDecimal(e.Fator)), ("$v", Sql.FormatDecimal(e.ValorUnitario)), ("$qa", Sql.FormatDecimal(e.QuantidadeAjuste)), ("$desc", e.Descricao), ("$id", e.Id),
        };
        // Same rule as the other Salvar methods: Id 0 inserts and receives the new id; otherwise
        // the row with that id is updated.
        if (e.Id == 0) e.Id = Sql.Insert(_cn, "INSERT INTO evento(tipo,data,ticker,ticker_destino,fator,valor_unitario,quantidade_ajuste,descricao) VALUES($tipo,$data,$t,$td,$f,$v,$qa,$desc)", ps);
        else Sql.Exec(_cn, "UPDATE evento SET tipo=$tipo,data=$data,ticker=$t,ticker_destino=$td,fator=$f,valor_unitario=$v,quantidade_ajuste=$qa,descricao=$desc WHERE id=$id", ps);
    }

    public void ExcluirEvento(long id) => Sql.Exec(_cn, "DELETE FROM evento WHERE id=$id", ("$id", id));

    // ---------------------------------------------------- BM&F (BTC/IRRF/DARF)

    public List<ResultadoBmf> ResultadosBmf() => Sql.Query(_cn, "SELECT * FROM resultado_bmf ORDER BY data, id", r => new ResultadoBmf
    {
        Id = Sql.Long(r, "id"), Data = Sql.Data(r, "data"), Corretora = Sql.StrN(r, "corretora"), NotaNumero = Sql.StrN(r, "nota"), Mercadoria = Sql.StrN(r, "mercadoria"),
        ResultadoComum = Sql.Dec(r, "resultado_comum"), ResultadoDayTrade = Sql.Dec(r, "resultado_daytrade"), IrrfComum = Sql.Dec(r, "irrf_comum"), IrrfDayTrade = Sql.Dec(r, "irrf_daytrade"),
    });

    public void SalvarResultadoBmf(ResultadoBmf e)
    {
        var ps = new[]
        {
            ("$data", (object?)Sql.FormatDate(e.Data)), ("$cor", e.Corretora), ("$nota", e.NotaNumero), ("$merc", e.Mercadoria),
            ("$rc", Sql.FormatDecimal(e.ResultadoComum)), ("$rd", Sql.FormatDecimal(e.ResultadoDayTrade)), ("$ic", Sql.FormatDecimal(e.IrrfComum)), ("$id_dt", Sql.FormatDecimal(e.IrrfDayTrade)), ("$id", e.Id),
        };
        if (e.Id == 0) e.Id = Sql.Insert(_cn, "INSERT INTO resultado_bmf(data,corretora,nota,mercadoria,resultado_comum,resultado_daytrade,irrf_comum,irrf_daytrade) VALUES($data,$cor,$nota,$merc,$rc,$rd,$ic,$id_dt)", ps);
        else Sql.Exec(_cn, "UPDATE resultado_bmf SET data=$data,corretora=$cor,nota=$nota,mercadoria=$merc,resultado_comum=$rc,resultado_daytrade=$rd,irrf_comum=$ic,irrf_daytrade=$id_dt WHERE id=$id", ps);
    }

    public void ExcluirResultadoBmf(long id) => Sql.Exec(_cn, "DELETE FROM resultado_bmf WHERE id=$id", ("$id", id));

    // ----------------------------------------------- posições iniciais / saldos

    public List<PosicaoInicial> PosicoesIniciais() => Sql.Query(_cn, "SELECT * FROM posicao_inicial ORDER BY data, ticker", r => new PosicaoInicial
    {
        Id = Sql.Long(r, "id"), Data = Sql.Data(r, "data"), Ticker = Sql.Str(r, "ticker"), Quantidade = Sql.Dec(r, "quantidade"), CustoTotal = Sql.Dec(r, "custo_total"),
    });

    public void SalvarPosicaoInicial(PosicaoInicial p)
    {
        var ps = new[] { ("$d", (object?)Sql.FormatDate(p.Data)), ("$t", Tickers.Normalizar(p.Ticker)), ("$q", Sql.FormatDecimal(p.Quantidade)), ("$c", Sql.FormatDecimal(p.CustoTotal)), ("$id", p.Id) };
        // Id 0 inserts a new opening position; otherwise the position with that id is updated. The
        // ticker is normalized as in the other Salvar methods.
        if (p.Id == 0) p.Id = Sql.Insert(_cn, "INSERT INTO posicao_inicial(data,ticker,quantidade,custo_total) VALUES($d,$t,$q,$c)", ps);
        else Sql.Exec(_cn, "UPDATE posicao_inicial SET data=$d,ticker=$t,quantidade=$q,custo_total=$c WHERE id=$id", ps);
    }

    public void ExcluirPosicaoInicial(long id) => Sql.Exec(_cn, "DELETE FROM posicao_inicial WHERE id=$id", ("$id", id));

    /// <summary>
    /// Returns null when no opening balance has been saved, because the CHECK on id allows at most
    /// one row.
    /// </summary>
    public SaldoInicial? SaldoInicial() => Sql.Query(_cn, "SELECT * FROM saldo_inicial WHERE id=1", r => new SaldoInicial
    {
        Data = Sql.Data(r, "data"), PrejuizoComum = Sql.Dec(r, "prejuizo_comum"), PrejuizoDayTrade = Sql.Dec(r, "prejuizo_daytrade"),
        PrejuizoFii = Sql.Dec(r, "prejuizo_fii"), ImpostoAcumuladoMenor10 = Sql.Dec(r, "imposto_acumulado"),
    }).FirstOrDefault();

    public void SalvarSaldoInicial(SaldoInicial? s)
    {
        // Passing null clears the opening balance instead of storing an empty one.
        if (s is null) { Sql.Exec(_cn, "DELETE FROM saldo_inicial"); return; }
        // The id is always 1, matching the table's CHECK. Saving again therefore replaces the
        // single row instead of adding a new one.
        Sql.Exec(_cn, """
            INSERT INTO saldo_inicial(id,data,prejuizo_comum,prejuizo_daytrade,prejuizo_fii,imposto_acumulado) VALUES(1,$d,$c,$dt,$f,$i)
            ON CONFLICT(id) DO UPDATE SET data=excluded.data,prejuizo_comum=excluded.prejuizo_comum,prejuizo_daytrade=excluded.prejuizo_daytrade,
              prejuizo_fii=excluded.prejuizo_fii,imposto_acumulado=excluded.imposto_acumulado
            """, ("$d", Sql.FormatDate(s.Data)), ("$c", Sql.FormatDecimal(s.PrejuizoComum)), ("$dt", Sql.FormatDecimal(s.PrejuizoDayTrade)), ("$f", Sql.FormatDecimal(s.PrejuizoFii)), ("$i", Sql.FormatDecimal(s.ImpostoAcumuladoMenor10)));
    }

    // ------------------------------------------------------------ proventos

    public List<Provento> Proventos() => Sql.Query(_cn, "SELECT * FROM provento ORDER BY data_pagamento, ticker", r => new Provento
    {
        Id = Sql.Long(r, "id"), DataPagamento = Sql.Data(r, "data_pagamento"), Ticker = Sql.Str(r, "ticker"), Tipo = (TipoProvento)Sql.Long(r, "tipo"),
        ValorBruto = Sql.Dec(r, "valor_bruto"), IrRetido = Sql.Dec(r, "ir_retido"), CnpjFontePagadora = Sql.StrN(r, "cnpj"),
    });

    public void SalvarProvento(Provento p)
    {
        // Same save rule as above. The withholding company's CNPJ is stored as given, with no
        // normalization.
        var ps = new[] { ("$d", (object?)Sql.FormatDate(p.DataPagamento)), ("$t", Tickers.Normalizar(p.Ticker)), ("$tipo", (int)p.Tipo), ("$v", Sql.FormatDecimal(p.ValorBruto)), ("$ir", Sql.FormatDecimal(p.IrRetido)), ("$cnpj", p.CnpjFontePagadora), ("$id", p.Id) };
        if (p.Id == 0) p.Id = Sql.Insert(_cn, "INSERT INTO provento(data_pagamento,ticker,tipo,valor_bruto,ir_retido,cnpj) VALUES($d,$t,$tipo,$v,$ir,$cnpj)", ps);
        else Sql.Exec(_cn, "UPDATE provento SET data_pagamento=$d,ticker=$t,tipo=$tipo,valor_bruto=$v,ir_retido=$ir,cnpj=$cnpj WHERE id=$id", ps);
    }

    public void ExcluirProvento(long id) => Sql.Exec(_cn, "DELETE FROM provento WHERE id=$id", ("$id", id));

    // ------------------------------------------------------------ DARF pago

    public List<DarfPago> DarfsPagos() => Sql.Query(_cn, "SELECT * FROM darf_pago ORDER BY competencia", r => new DarfPago
    {
        Id = Sql.Long(r, "id"), Competencia = Sql.Str(r, "competencia"), DataPagamento = Sql.Data(r, "data_pagamento"),
        ValorPrincipal = Sql.Dec(r, "principal"), Multa = Sql.Dec(r, "multa"), Juros = Sql.Dec(r, "juros"),
    });

    /// <summary>
    /// Upsert keyed by competencia, not by Id. Saving a second DARF for the same competencia
    /// replaces the first one, and d.Id is neither used nor assigned.
    /// </summary>
    public void SalvarDarfPago(DarfPago d) => Sql.Exec(_cn, """
        INSERT INTO darf_pago(competencia,data_pagamento,principal,multa,juros) VALUES($c,$d,$p,$m,$j)
        ON CONFLICT(competencia) DO UPDATE SET data_pagamento=excluded.data_pagamento,principal=excluded.principal,multa=excluded.multa,juros=excluded.juros
        """, ("$c", d.Competencia), ("$d", Sql.FormatDate(d.DataPagamento)), ("$p", Sql.FormatDecimal(d.ValorPrincipal)), ("$m", Sql.FormatDecimal(d.Multa)), ("$j", Sql.FormatDecimal(d.Juros)));

    /// <summary>
    /// Deletes by competencia, the same key SalvarDarfPago uses for its upsert.
    /// </summary>
    public void ExcluirDarfPago(string competencia) => Sql.Exec(_cn, "DELETE FROM darf_pago WHERE competencia=$c", ("$c", competencia));

    // ----------------------------------------------------------- apuração

    public DadosCarteira Dados(DateTime? referencia = null) => new()
    {
        Operacoes = Operacoes(), Notas = Notas(true), Ativos = Ativos(), Eventos = Eventos(), ResultadosBmf = ResultadosBmf(),
        PosicoesIniciais = PosicoesIniciais(), SaldoInicial = SaldoInicial(), Config = ConfigApuracao(), DataReferencia = referencia ?? DateTime.Today,
    };

    /// <summary>
    /// The steps must run in this order. The position engine processes the loaded data first, and
    /// the monthly calculation then uses its result together with the opening balance, the
    /// reference date (today when none is given) and the settings.
    /// </summary>
    public (ResultadoMotor motor, List<ApuracaoMes> meses) Apurar(DateTime? referencia = null)
    {
        var dados = Dados(referencia);
        var motor = MotorPosicoes.Processar(dados);
        var meses = ApuracaoMensal.Calcular(motor, dados.SaldoInicial, dados.DataReferencia, dados.Config);
        return (motor, meses);
    }

    // ------------------------------------------------------------- backup

    public void Backup(string destino)
    {
        // WAL compactado num único arquivo + API de Backup do SQLite = cópia consistente
        // mesmo com o app aberto.
        Sql.Exec(_cn, "PRAGMA wal_checkpoint(FULL);");
        // The destination path is not checked. The SQLite backup API replaces whatever database
        // the destination holds with a full copy of this one.
        using var dest = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destino, Pooling = false }.ToString());
        dest.Open();
        // The destination connection is closed by the using declaration when the method returns,
        // including when the backup throws.
        _cn.BackupDatabase(dest);
    }
}
