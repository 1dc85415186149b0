/*
 * Turns SINACOR brokerage-note text into notes with trades, fees and a net-amount check. LerPdf
 * gets page text from PdfTexto and hands it to LerTexto, which walks the pages in order and keys
 * each note by its number plus trading date, so pages that repeat a key extend the same note.
 * Trade lines become Operacao through LerNegocio, and the fee and net summary is read by
 * LerResumo. Fechar runs whenever the key changes and once at the end: it apportions costs,
 * compares the computed net with the printed one and records warnings.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Notas;

/// <summary>Interpreta notas de corretagem SINACOR (PDF pesquisável, extraído com PdfPig).</summary>
public static partial class ParserSinacor
{
    /// <summary>
    /// Uses a comma as the decimal mark and a dot for thousands, which both Num and Data rely on.
    /// </summary>
    static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Reconhece a linha de negócio: BOVESPA, B3 RV ou similar seguido da coluna C/V.</summary>
    private static readonly Regex RxNegocioCache = new(@"(?:\d-BOVESPA|B3\s*RV\s*LISTADO|BOVESPA|B3\s*RV)\s+(?<cv>[CV])\s+(?<resto>.+)$", RegexOptions.IgnoreCase);
    private static Regex RxNegocio() => RxNegocioCache;
    private static readonly Regex RxMercadoCache = new(@"^(?<merc>VISTA|FRACIONARIO|FRACION[ÁA]RIO|OPCAO\s+DE\s+COMPRA|OP[CÇ][AÃ]O\s+DE\s+COMPRA|OPCAO\s+DE\s+VENDA|OP[CÇ][AÃ]O\s+DE\s+VENDA|OPC\s+COMPRA|OPC\s+VENDA|EXERC\s+OPC\s+COMPRA|EXERC\s+OPC\s+VENDA|EXERC[IÍ]CIO\s+OPC\s+COMPRA|EXERC[IÍ]CIO\s+OPC\s+VENDA|EXERC\.?\s+OPC\.?\s+COMPRA|EXERC\.?\s+OPC\.?\s+VENDA|TERMO|LEILAO|LEIL[ÃA]O)\s+(?<resto>.+)$", RegexOptions.IgnoreCase);
    private static Regex RxMercado() => RxMercadoCache;
    /// <summary>
    /// The lazy spec group leaves the last four columns to the other groups: "PETR4 ON 100 28,50
    /// 2.850,00 D" gives spec "PETR4 ON", qtd 100, preco 28,50, valor 2.850,00 and dc D.
    /// </summary>
    private static readonly Regex RxCaudaCache = new(@"^(?<spec>.*?)\s+(?<qtd>\d{1,3}(?:\.\d{3})*|\d+)\s+(?<preco>\d{1,3}(?:\.\d{3})*,\d{2,8}|\d+,\d{2,8})\s+(?<valor>\d{1,3}(?:\.\d{3})*,\d{2}|\d+,\d{2})\s+(?<dc>[CD])\s*$");
    private static Regex RxCauda() => RxCaudaCache;
    private static readonly Regex RxPrazoCache = new(@"^(?<prazo>\d{2}/\d{2})\s+(?<resto>.+)$");
    private static Regex RxPrazo() => RxPrazoCache;
    /// <summary>
    /// Singleline lets number, sheet and date be matched across line breaks when the header labels
    /// and values sit on separate lines.
    /// </summary>
    private static readonly Regex RxCabecalhoCache = new(@"Nr\.?\s*[Nn]ota\s*(?:Folha\s*)?(?:Data\s*preg[ãa]o\s*)?\s*(?<num>\d[\d\.]*)\s+(?<folha>\d+)\s+(?<data>\d{2}/\d{2}/\d{4})", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static Regex RxCabecalho() => RxCabecalhoCache;
    private static readonly Regex RxDataPregaoCache = new(@"Data\s*preg[ãa]o[^\d]{0,80}(?<data>\d{2}/\d{2}/\d{4})", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static Regex RxDataPregao() => RxDataPregaoCache;
    private static readonly Regex RxNumeroCache = new(@"Nr\.?\s*nota[^\d]{0,60}(?<num>\d[\d\.]*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static Regex RxNumero() => RxNumeroCache;
    private static readonly Regex RxCnpjCache = new(@"\d{2}\.\d{3}\.\d{3}/\d{4}-\d{2}");
    private static Regex RxCnpj() => RxCnpjCache;
    private static readonly Regex RxLiquidoCache = new(@"L[íi]quido\s+para\s+(?<data>\d{2}/\d{2}/\d{4})\s+(?<valor>-?\d{1,3}(?:\.\d{3})*,\d{2}|-?\d+,\d{2})\s*(?<dc>[CD])?", RegexOptions.IgnoreCase);
    private static Regex RxLiquido() => RxLiquidoCache;
    private static readonly Regex RxIrrfCache = new(@"I\.?R\.?R\.?F\.?\s*s/\s*opera[çc][õo]es[^\n]*?base\s*R?\$?\s*(?<base>[\d\.]+,\d{2})\s+(?<valor>[\d\.]+,\d{2})", RegexOptions.IgnoreCase);
    private static Regex RxIrrf() => RxIrrfCache;
    private static readonly Regex RxIrrfDtCache = new(@"IRRF\s*Day\s*Trade[^\n]*?(?:Proje[çc][ãa]o|Valor)\s*R?\$?\s*(?<valor>[\d\.]+,\d{2})", RegexOptions.IgnoreCase);
    private static Regex RxIrrfDt() => RxIrrfDtCache;

    /// <summary>BMF tem layout próprio (contratos futuros); neste programa só raso de ações é tratado.</summary>
    public static bool PareceBmf(string texto) =>
        Regex.IsMatch(texto, @"C/V\s+Mercadoria\s+Vencimento", RegexOptions.IgnoreCase) ||
        (Regex.IsMatch(texto, @"\b(WIN|WDO|IND|DOL|BIT)[FGHJKMNQUVXZ]\d{2}\b") && !RxNegocio().IsMatch(texto));

    /// <summary>
    /// Any extraction failure, including a password one, becomes a single error entry tagged with
    /// the file name. A file that yields neither notes nor errors gets its own error saying nothing
    /// was recognized.
    /// </summary>
    public static LeituraNotas LerPdf(string caminho, IEnumerable<string>? senhas = null)
    {
        var resultado = new LeituraNotas();
        List<string> paginas;
        try { paginas = PdfTexto.ExtrairPaginas(caminho, senhas); }
        catch (Exception ex) { resultado.Erros.Add($"{Path.GetFileName(caminho)}: {ex.Message}"); return resultado; }
        var lidas = LerTexto(paginas, Path.GetFileName(caminho));
        resultado.Notas.AddRange(lidas.Notas); resultado.Erros.AddRange(lidas.Erros);
        if (resultado.Notas.Count == 0 && resultado.Erros.Count == 0)
            resultado.Erros.Add($"{Path.GetFileName(caminho)}: nenhuma nota SINACOR encontrada (PDF escaneado/imagem ou layout não reconhecido).");
        return resultado;
    }

    public static LeituraNotas LerTexto(IList<string> paginas, string? origem = null)
    {
        var resultado = new LeituraNotas();
        NotaLida? atual = null; string? chave = null; int seq = 0;
        foreach (var pag in paginas)
        {
            if (string.IsNullOrWhiteSpace(pag) || PareceBmf(pag)) continue;
            var (num, data) = Cabecalho(pag);
            // Pages without a recognizable header are skipped whole, so their trade lines are
            // never read.
            if (num is null || data is null) continue;
            // The key looks like "12345|20240315". While it stays the same, seq keeps counting
            // across pages instead of restarting.
            var ch = num + "|" + data.Value.ToString("yyyyMMdd");
            if (ch != chave)
            {
                Fechar(atual);
                atual = new NotaLida { Nota = new Nota { Numero = num, DataPregao = data.Value, ArquivoOrigem = origem,
                    Corretora = Corretora(pag), CnpjCorretora = RxCnpj().Match(pag) is { Success: true } mm ? mm.Value : null } };
                resultado.Notas.Add(atual); chave = ch; seq = 0;
            }
            foreach (var raw in pag.Split('\n'))
            {
                var l = raw.Trim();
                var mn = RxNegocio().Match(l);
                if (!mn.Success) continue;
                // seq is incremented before parsing, so a line that fails to parse still uses up a
                // sequence number. atual is set here because a valid header was found earlier for
                // this or a previous page.
                var op = LerNegocio(mn, data.Value, atual!.Nota.Corretora, ++seq);
                if (op is null) atual!.LinhasNaoLidas.Add(l); else atual!.Nota.Operacoes.Add(op);
            }
            // The summary is read on a page not marked "CONTINUA...", or on a continuing page that
            // still carries the "Líquido para" line.
            if (!Regex.IsMatch(pag, @"CONTINUA\s*\.\.\.", RegexOptions.IgnoreCase) || RxLiquido().IsMatch(pag))
                LerResumo(pag, atual!);
        }
        // Closes the last open note, because the loop only closes a note when the key changes.
        Fechar(atual);
        return resultado;
    }

    internal static (string? num, DateTime? data) Cabecalho(string pag)
    {
        // Dots are stripped from the number, so "1.234" becomes "1234". If only the "Data pregão"
        // pattern matches and no number is found, the date in yyyyMMdd form stands in as the
        // number.
        var m = RxCabecalho().Match(pag); if (m.Success && Data(m.Groups["data"].Value) is { } d1) return (m.Groups["num"].Value.Replace(".", ""), d1);
        var dm = RxDataPregao().Match(pag); var nm = RxNumero().Match(pag);
        if (dm.Success && Data(dm.Groups["data"].Value) is { } d2) return (nm.Success ? nm.Groups["num"].Value.Replace(".", "") : d2.ToString("yyyyMMdd"), d2);
        return (null, null);
    }
    /// <summary>
    /// Takes the first of the top 25 lines that has a broker-type word, is not the title line and
    /// is shorter than 90 characters. Runs of spaces, such as the double-space column gaps from
    /// PdfTexto, are collapsed. Returns "Corretora" when no line qualifies.
    /// </summary>
    internal static string Corretora(string pag)
    {
        foreach (var l in pag.Split('\n').Take(25))
        {
            var t = l.Trim();
            if (Regex.IsMatch(t, @"\b(CORRETORA|CTVM|CCTVM|DTVM|DISTRIBUIDORA|INVESTIMENTOS|BANCO|S\.?A\.?)\b", RegexOptions.IgnoreCase)
                && !t.Contains("NOTA DE CORRETAGEM", StringComparison.OrdinalIgnoreCase) && t.Length < 90)
                return Regex.Replace(t, @"\s{2,}", " ");
        }
        return "Corretora";
    }

    /// <summary>
    /// Returns null when the market or the trailing columns don't match, and the caller then files
    /// the line as unread.
    /// </summary>
    static Operacao? LerNegocio(Match mn, DateTime data, string corretora, int seq)
    {
        var lado = mn.Groups["cv"].Value.ToUpperInvariant() == "C" ? Lado.Compra : Lado.Venda;
        var mm = RxMercado().Match(mn.Groups["resto"].Value.Trim()); if (!mm.Success) return null;
        // Strips accents and dots so that variants compare equal, for example "OPÇÃO DE COMPRA"
        // becomes "OPCAO DE COMPRA" and "EXERC. OPC. VENDA" becomes "EXERC OPC VENDA".
        var merc = Regex.Replace(mm.Groups["merc"].Value.ToUpperInvariant(), @"\s+", " ")
            .Replace("Ç", "C").Replace("Ã", "A").Replace("Á", "A").Replace("Í", "I").Replace(".", "");
        // Fixed names are checked first, then the EXERC prefix. Anything left is an option, with
        // the side taken from the trailing word.
        Mercado mercado = merc switch { "VISTA" => Mercado.Vista, "FRACIONARIO" => Mercado.Fracionario, "TERMO" => Mercado.Termo, "LEILAO" => Mercado.Leilao,
            _ when merc.StartsWith("EXERC") => merc.EndsWith("COMPRA") ? Mercado.ExercicioOpcaoCompra : Mercado.ExercicioOpcaoVenda,
            _ => merc.EndsWith("COMPRA") ? Mercado.OpcaoCompra : Mercado.OpcaoVenda };
        var cauda = RxCauda().Match(mm.Groups["resto"].Value.Trim()); if (!cauda.Success) return null;
        string spec = cauda.Groups["spec"].Value.Trim(); string? obs = null;
        // A leading dd/mm term is taken out of the spec and kept as the "prazo" observation.
        var pm = RxPrazo().Match(spec); if (pm.Success) { obs = pm.Groups["prazo"].Value; spec = pm.Groups["resto"].Value; }
        spec = LimparObs(spec);
        decimal qtd = Num(cauda.Groups["qtd"].Value.Replace(".", "")), preco = Num(cauda.Groups["preco"].Value), valor = Num(cauda.Groups["valor"].Value);
        var op = new Operacao { Data = data, Corretora = corretora, Lado = lado, Mercado = mercado, Quantidade = qtd, Preco = preco, Especificacao = spec, Sequencia = seq, Observacao = obs is null ? null : "prazo " + obs };
        // When the computed value differs from the printed one by more than 0.05, the price is
        // derived from the printed value instead. For example, 1.000,00 over 300 shares gives
        // 3.33333333.
        if (qtd > 0 && Math.Abs(op.Valor - valor) > 0.05m) { op.Preco = Math.Round(valor / qtd, 8); op.Observacao = (op.Observacao + " preço ajustado pelo valor da operação").Trim(); }
        return op;
    }
    /// <summary>
    /// Drops trailing single-character or '#' tokens but keeps at least one token, so "PETR4 ON N2
    /// #" becomes "PETR4 ON N2".
    /// </summary>
    static string LimparObs(string spec) { var p = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(); while (p.Count > 1 && (p[^1].Length == 1 || p[^1].Contains('#'))) p.RemoveAt(p.Count - 1); return string.Join(' ', p); }

    static void LerResumo(string pag, NotaLida n)
    {
        // Takes the first amount after the label, with an optional colon between them. The amount
        // is returned as an absolute value, or 0 when the label is absent.
        decimal V(string padrao) { var mm = Regex.Match(pag, padrao + @"\s*:?\s*(?<v>-?\d{1,3}(?:\.\d{3})*,\d{2}|-?\d+,\d{2})", RegexOptions.IgnoreCase); return mm.Success ? Math.Abs(Num(mm.Groups["v"].Value)) : 0m; }
        var no = n.Nota;
        no.TaxaLiquidacao = V(@"Taxa\s+de\s+liquida[çc][ãa]o");
        no.TaxaRegistro = V(@"Taxa\s+de\s+Registro");
        no.TaxaTermoOpcoes = V(@"Taxa\s+de\s+termo\s*/\s*op[çc][õo]es");
        no.TaxaAna = V(@"Taxa\s+A\.?N\.?A\.?");
        no.Emolumentos = V(@"Emolumentos");
        // The lookbehinds skip "de Corretagem", as in the title, and the lookahead skips
        // "Corretagem/". The match is added to "Taxa Operacional".
        no.Corretagem = V(@"Taxa\s+Operacional") + V(@"(?<!DE\s)(?<!de\s)Corretagem(?!\s*/)");
        no.OutrosCustos = V(@"Execu[çc][ãa]o(?!\s+casa)") + V(@"Taxa\s+de\s+Transf\.?\s+de\s+Ativos") + V(@"(?<![A-Za-z])Outros(?!\s+Bovespa)");
        no.Iss = V(@"(?<![A-Za-z])(?:Impostos|I\.?S\.?S\.?(?:\s*\([^)]*\))?)(?=\s)");
        no.TaxaCustodia = V(@"Taxa\s+de\s+Cust[óo]dia");
        // Keeps the earlier value when this page has no IRRF line.
        var im = RxIrrf().Match(pag); no.IrrfOperacoes = im.Success ? Num(im.Groups["valor"].Value) : no.IrrfOperacoes;
        var im2 = RxIrrfDt().Match(pag); if (im2.Success) no.IrrfDayTrade = Num(im2.Groups["valor"].Value);
        var lm = RxLiquido().Match(pag);
        // A "D" suffix makes the net negative. Any other suffix, or none, makes it positive.
        if (lm.Success) { no.DataLiquidacao = Data(lm.Groups["data"].Value); var v = Num(lm.Groups["valor"].Value); no.LiquidoNota = lm.Groups["dc"].Value.Equals("D", StringComparison.OrdinalIgnoreCase) ? -Math.Abs(v) : Math.Abs(v); }
    }

    /// <summary>
    /// Costs are apportioned before the check. Sales count as positive and purchases as negative,
    /// and each candidate subtracts a different mix of costs, IRRF and custody. The smallest gap is
    /// kept: with a total of 1000, costs of 5, IRRF of 0,05 and a printed net of 994,95, the IRRF
    /// candidate gives 0.
    /// </summary>
    static void Fechar(NotaLida? n)
    {
        if (n is null) return;
        var nota = n.Nota;
        RateioCustos.Ratear(nota);
        if (nota.LiquidoNota is { } liq)
        {
            var tot = nota.Operacoes.Sum(o => o.Lado == Lado.Venda ? o.Valor : -o.Valor);
            var t = nota.CustosTotais;
            decimal f = nota.IrrfOperacoes ?? 0m;
            decimal[] esperados = { tot - t, tot - t - f, tot - t - nota.TaxaCustodia, tot - t - f - nota.TaxaCustodia,
                tot - t - (nota.IrrfDayTrade ?? 0m) - f };
            n.DiferencaConferencia = esperados.Select(c => liq - c).OrderBy(Math.Abs).First();
            if (!n.Conferida) n.Avisos.Add($"Nota {nota.Numero}: líquido calculado difere da nota em {n.DiferencaConferencia:C}. Confira operações e taxas.");
        }
        else n.Avisos.Add($"Nota {nota.Numero}: \"Líquido para\" não encontrado — conferência não realizada.");
        if (n.LinhasNaoLidas.Count > 0) n.Avisos.Add($"Nota {nota.Numero}: {n.LinhasNaoLidas.Count} linha(s) de negócio não interpretada(s).");
        if (nota.Operacoes.Any(o => o.Mercado == Mercado.Termo)) n.Avisos.Add($"Nota {nota.Numero}: contém operação a TERMO — informe a liquidação do termo quando ocorrer.");
    }

    /// <summary>
    /// "2.850,00" parses to 2850.00. The regexes upstream only pass strings in this shape.
    /// </summary>
    static decimal Num(string s) => decimal.Parse(s.Trim(), NumberStyles.Number, Br);
    /// <summary>
    /// Returns null for dates that don't exist, such as 31/02/2024, so header detection falls
    /// through to the next pattern.
    /// </summary>
    static DateTime? Data(string s) => DateTime.TryParseExact(s, "dd/MM/yyyy", Br, DateTimeStyles.None, out var d) ? d : null;
}
