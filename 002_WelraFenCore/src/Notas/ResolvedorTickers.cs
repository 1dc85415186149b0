using System.Text.RegularExpressions;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Notas;

/// <summary>
/// Resolve o Ticker de uma Operacao a partir da especificacao da nota e da referencia da B3; como ultimo recurso,
/// pelo nome da companhia.
/// </summary>
public static partial class ResolvedorTickers
{
    /// <summary>
    /// Matches share-style codes: four letters or digits, a one- or two-digit class number and an
    /// optional F suffix, e.g. PETR4, TAEE11 or PETR4F. The tokens are already upper-cased when
    /// they are matched.
    /// </summary>
    private static readonly Regex RxTickerAcaoCache = new(@"^[A-Z0-9]{4}\d{1,2}F?$");
    private static Regex RxTickerAcao() => RxTickerAcaoCache;

    /// <summary>Preenche o ticker das operacoes da nota que ainda nao tiverem.</summary>
    public static void Resolver(Nota nota, ReferenciaB3? refB3)
    {
        foreach (var o in nota.Operacoes)
        {
            Resolver(o, refB3);
        }
    }

    /// <summary>Preenche o Ticker de uma operacao (sem sobrescrever se ja vier preenchido) e, para exercicio, tambem a OpcaoExercida.</summary>
    public static void Resolver(Operacao o, ReferenciaB3? refB3)
    {
        // A ticker that is already filled is never overwritten, so running this again on a
        // resolved operation changes nothing, including OpcaoExercida.
        if (!string.IsNullOrWhiteSpace(o.Ticker))
        {
            return;
        }

        // A null specification becomes empty and yields no tokens, so only the reference name
        // lookup can still produce a ticker.
        var esp = (o.Especificacao ?? "").ToUpperInvariant();
        var toks = esp.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // For option and forward lines, the first token shaped like an option code is the traded
        // ticker itself.
        if ((o.Mercado == Mercado.OpcaoCompra || o.Mercado == Mercado.OpcaoVenda || o.Mercado == Mercado.Termo) && toks.FirstOrDefault(Tickers.EhOpcao) is { } optT)
        {
            o.Ticker = Tickers.NormalizarOpcao(optT);
            return;
        }

        if (o.EhExercicio)
        {
            // On an exercise, the option code names the exercised option. Ticker must end up as
            // the underlying asset instead.
            var opt = toks.FirstOrDefault(Tickers.EhOpcao);
            if (opt != null)
            {
                o.OpcaoExercida = Tickers.NormalizarOpcao(opt);
            }

            // Exercicio de opcao de COMPRA: o ativo objeto vem explicito.
            var ativo = toks.FirstOrDefault(t => RxTickerAcao().IsMatch(t));
            if (ativo != null)
            {
                o.Ticker = Tickers.Normalizar(ativo);
                return;
            }

            // Sem o codigo do ativo objeto: resolve pela referencia B3 a partir da especificacao da opcao exercida
            // ou, sem ela, pela classe (ON/PN...) encontrada entre os tokens.
            if (refB3 != null && o.OpcaoExercida != null)
            {
                // The option is looked up as of one month before the exercise date. If it is not
                // found, a class token (ON, PN...) stands in as the specification.
                var id = refB3.Opcao(o.OpcaoExercida, o.Data.AddMonths(-1))?.Especificacao;
                id ??= toks.FirstOrDefault(t => t is "ON" or "PN" or "PNA" or "PNB" or "UNT" or "CI");
                var porId = refB3.AtivoObjeto(o.OpcaoExercida, id);
                if (porId != null)
                {
                    o.Ticker = porId;
                    return;
                }
            }

            // Last attempt for an exercise: every token except the option code is treated as the
            // company name.
            var antesOpt = string.Join(' ', toks.Where(t => !Tickers.EhOpcao(t)));
            var porNomeAcao = refB3?.TickerPorNome(antesOpt);
            if (porNomeAcao != null)
            {
                o.Ticker = porNomeAcao;
            }

            // An exercise never falls through to the share-code or known-name paths below, so it
            // can stay with an empty Ticker.
            return;
        }

        var tk = toks.FirstOrDefault(t => RxTickerAcao().IsMatch(t));
        if (tk != null)
        {
            o.Ticker = Tickers.Normalizar(tk);
            return;
        }

        // The whole upper-cased specification is used as the name to look up.
        var porNome = refB3?.TickerPorNome(esp);
        if (porNome != null)
        {
            o.Ticker = Tickers.Normalizar(porNome);
            return;
        }

        // Ultimo recurso: radical conhecido pelo nome da companhia + digito da classe da especificacao.
        var porRadical = PorNomeConhecido(toks);
        if (porRadical != null)
        {
            o.Ticker = porRadical;
        }
    }

    /// <summary>Digito da classe (3=ON, 4=PN, 5=PNA, 6=PNB, 11=UNT) achado entre os tokens da especificacao.</summary>
    private static int? DigitoClasse(string[] toks)
    {
        foreach (var t in toks)
        {
            switch (t.ToUpperInvariant())
            {
                case "ON" or "ORD": return 3;
                case "PN": return 4;
                case "PNA": return 5;
                case "PNB": return 6;
                case "PNC": return 7;
                case "PND": return 8;
                case "UNT" or "UNIT": return 11;
            }
        }

        return null;
    }

    /// <summary>Tokens que sao classe/sigla, nao parte do nome da empresa.</summary>
    private static readonly HashSet<string> TokensNaoNome = new(StringComparer.OrdinalIgnoreCase)
    {
        "ON", "PN", "PNA", "PNB", "PNC", "PND", "ORD", "UNT", "UNIT", "CI", "DR", "DRN", "NM", "MA", "MB", "M",
        "N1", "N2", "N2.", "EB", " ", ""
    };

    /// <summary>
    /// Radical de ticker conhecido a partir do NOME da companhia (que antecede os tokens de classe na especificacao B3).
    /// Cobre empresas que as corretoras grafam por extenso e cujo radical nao segue a logica do nome. Havendo mais de
    /// um prefixo que case, prevalece o mais longo.
    /// </summary>
    private static readonly Dictionary<string, string> RadicalPorNome = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VIAVAREJO"] = "VVAR",
        ["VIA VAREJO"] = "VVAR",
        ["BR MALLS PAR"] = "BRML",
        ["BRMALLS"] = "BRML",
        ["BR MALLS"] = "BRML",
        ["BANCO INTER"] = "BIDI",
        ["BCO INTER"] = "BIDI",
        ["LINX"] = "LINX",
        ["SMILES"] = "SMLS",
        ["IRBBRASIL RE"] = "IRBR",
        ["IRB BRASIL RE"] = "IRBR",
        ["IRBBRASIL"] = "IRBR",
        ["IRB BRASIL"] = "IRBR",
        ["NOTREDAME INTERM"] = "GNDI",
        ["NOTRE DAME INT"] = "GNDI",
        ["INTERMEDICA"] = "GNDI",
        ["SARAIVA LIVR"] = "SLED",
        ["SARAIVA"] = "SLED",
        ["TECNISA"] = "TCSA",
        ["LOJAS MARISA"] = "AMAR",
        ["MARISA"] = "AMAR",
        ["BK BRASIL"] = "BKBR",
        ["CENTAURO"] = "CNTO",
        ["GRUPO SBF"] = "CNTO",
        ["FIBRIA"] = "FIBR",
        ["CIELO"] = "CIEL",
        ["LOJAS AMERICANAS"] = "LAME",
        ["AMERICANAS"] = "AMER",
        ["GAFISA"] = "GFSA",
        ["PDG REALT"] = "PDGR",
        ["PDG"] = "PDGR",
        ["CIA HERING"] = "HGTX",
        ["HERING"] = "HGTX",
        ["CONSTRUTORA TENDA"] = "TEND",
        ["TENDA"] = "TEND",
        ["QUALICORP"] = "QUAL",
        ["SARAIVA LIVR"] = "SLED",
        ["ELETROBRAS"] = "ELET",
        ["CENTRAIS ELET BRAS"] = "ELET",
        ["SUL AMERICA"] = "SULA",
        ["SULAMERICA"] = "SULA",
        ["ESTACIO PART"] = "YDUQ"
    };

    /// <summary>Nome resumido + especificacao, sem os marcadores de provento (/EJ, /ED...). Publico, para a UI.</summary>
    public static string NomeLimpo(string? nome, string? esp)
    {
        var s = (nome + " " + esp).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Drops provento markers such as /EJ or EDJ, and removes a leading slash from the other
        // tokens. For example, "PETROBRAS" + "PN EJ N2" gives "PETROBRAS PN N2".
        var antes = s.Where(t => !System.Text.RegularExpressions.Regex.IsMatch(t, @"^(/?E[DJBRSXGC]{1,3}|/AT|/ED|/EDJ|/EJ)$"))
                     .Select(t => t.TrimStart('/'));
        return string.Join(' ', antes);
    }

    private static string? PorNomeConhecido(string[] toks)
    {
        // Without a class token no digit can be appended, so the known-name table is not consulted
        // at all.
        var digito = DigitoClasse(toks);
        if (digito == null)
        {
            return null;
        }

        // Strips class, listing-segment and provento markers so only the company name is left. For
        // example, "CIELO ON NM" becomes "CIELO", and class 3 gives CIEL3.
        var nome = string.Join(' ', toks.Where(t => !TokensNaoNome.Contains(t) && !System.Text.RegularExpressions.Regex.IsMatch(t, @"^/?E[DJBRSXGC]{1,3}$")));

        // An exact key wins first. Otherwise the longest key that prefixes the name is used, so
        // "IRB BRASIL RE" beats "IRB BRASIL".
        var radical = RadicalPorNome.TryGetValue(nome, out var exato)
            ? exato
            : RadicalPorNome.Where(kv => nome.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(kv => kv.Key.Length)
                            .Select(kv => kv.Value)
                            .FirstOrDefault();

        return radical != null ? radical + digito : null;
    }

    /// <summary>Sugere o cadastro de um ativo a partir do ticker, usando a Referencia B3 (quando disponivel) para classificar
    /// e preencher nome, strike e vencimento.</summary>
    public static Ativo SugerirAtivo(string ticker, ReferenciaB3? refB3, DateTime primeiroNegocio, string? prazoNota = null)
    {
        // Normalized first so the stored ticker and every reference lookup use the same form.
        ticker = Tickers.Normalizar(ticker);
        var ativo = new Ativo
        {
            Ticker = ticker,
            Tipo = Tickers.ClassificarPeloCodigo(ticker)
        };

        InstrumentoB3? info = null;
        // An option is looked up as of its first trade date, which supplies strike, expiry, name
        // and underlying.
        if (ativo.Tipo == TipoAtivo.Opcao && refB3 != null)
        {
            info = refB3.Opcao(ticker, primeiroNegocio);
            if (info != null)
            {
                ativo.Strike = info.Strike;
                ativo.Vencimento = info.Vencimento;
                ativo.Nome = NomeLimpo(info.NomeResumido, info.Especificacao);
                ativo.AtivoObjeto = refB3.AtivoObjeto(ticker, info.Especificacao);
            }
        }

        if (info == null)
        {
            // Non-options, and options not found above, fall back to a plain instrument lookup. An
            // Indefinido type from the reference never replaces the type taken from the code.
            info = refB3?.Instrumento(ticker);
            if (info != null)
            {
                var tipoRef = info.TipoProvavel;
                if (tipoRef != TipoAtivo.Indefinido) ativo.Tipo = tipoRef;
                ativo.Nome = NomeLimpo(info.NomeResumido, info.Especificacao);
            }
        }

        // The reference may have just changed the type to Opcao, so the option fields are filled
        // here for both paths.
        if (ativo.Tipo == TipoAtivo.Opcao)
        {
            ativo.TipoOpcao = Tickers.TipoDaOpcao(ticker);
            // Sem vencimento da referencia, estima pelo codigo.
            ativo.Vencimento ??= Tickers.EstimarVencimento(ticker, primeiroNegocio, prazoNota);
        }

        return ativo;
    }
}
