using System.Globalization;
using System.Text;
using MiniExcelLibs;
using MiniExcelLibs.Csv;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Notas;

/// <summary>
/// Lê os relatórios da Área do Investidor da B3 salvos em .xlsx ou .csv: "Negociação" (negócios)
/// vira operações; "Movimentação" vira proventos, eventos corporativos e vendas em leilão de fração.
/// O extrato não traz custos: as operações entram com custo 0.
/// </summary>
public static class ImportadorB3
{
    public sealed class Resultado
    {
        public List<Operacao> Operacoes { get; } = new();
        public List<Provento> Proventos { get; } = new();
        public List<EventoCorporativo> Eventos { get; } = new();
        public List<string> Avisos { get; } = new();
    }

    static readonly CultureInfo Br = new("pt-BR");

    public static Resultado Importar(string arquivo)
    {
        var linhas = Ler(arquivo);
        var r = new Resultado();
        // O tipo do relatório vem da linha de cabeçalho, não do nome do arquivo.
        for (int i = 0; i < linhas.Count; i++)
        {
            var cab = linhas[i].Select(c => Normal(Texto(c))).ToList();
            if (cab.Contains("CODIGO DE NEGOCIACAO") && cab.Contains("TIPO DE MOVIMENTACAO"))
            { Negociacao(linhas.Skip(i + 1), cab, r, Path.GetFileName(arquivo)); return r; }
            if (cab.Contains("ENTRADA/SAIDA") && cab.Contains("MOVIMENTACAO"))
            { Movimentacao(linhas.Skip(i + 1), cab, r, Path.GetFileName(arquivo)); return r; }
        }
        throw new InvalidDataException("Não é um relatório de Negociação nem de Movimentação da Área do Investidor B3 (cabeçalho não encontrado).");
    }

    // ------------------------------------------------------------------ Negociação

    static void Negociacao(IEnumerable<object?[]> linhas, List<string> cab, Resultado r, string arquivo)
    {
        foreach (var l in linhas)
        {
            object? C(string nome) { int i = cab.IndexOf(nome); return i >= 0 && i < l.Length ? l[i] : null; }
            if (Data(C("DATA DO NEGOCIO")) is not { } data) continue;   // linhas de total e em branco
            var codigo = Texto(C("CODIGO DE NEGOCIACAO"));
            var merc = Normal(Texto(C("MERCADO")));
            Mercado? mercado = merc switch
            {
                _ when merc.StartsWith("EXERC") => merc.Contains("VENDA") ? Mercado.ExercicioOpcaoVenda : Mercado.ExercicioOpcaoCompra,
                _ when merc.Contains("FRACIONARIO") => Mercado.Fracionario,
                _ when merc.Contains("VISTA") => Mercado.Vista,
                _ when merc.StartsWith("OPCAO DE COMPRA") => Mercado.OpcaoCompra,
                _ when merc.StartsWith("OPCAO DE VENDA") => Mercado.OpcaoVenda,
                _ when merc.Contains("TERMO") => Mercado.Termo,
                _ when merc.Contains("LEILAO") => Mercado.Leilao,
                _ => null,
            };
            if (mercado is null || codigo.Length == 0)
            {
                r.Avisos.Add($"{arquivo}: {data:dd/MM/yyyy} {codigo} — mercado \"{Texto(C("MERCADO"))}\" não importado.");
                continue;
            }
            r.Operacoes.Add(new Operacao
            {
                Data = data,
                Lado = Normal(Texto(C("TIPO DE MOVIMENTACAO"))).StartsWith("V") ? Lado.Venda : Lado.Compra,
                Mercado = mercado.Value,
                Corretora = Texto(C("INSTITUICAO")),
                Ticker = mercado is Mercado.OpcaoCompra or Mercado.OpcaoVenda ? Tickers.NormalizarOpcao(codigo) : Tickers.Normalizar(codigo),
                Quantidade = Numero(C("QUANTIDADE")),
                Preco = Numero(C("PRECO")),
                Custos = 0m,
            });
        }
    }

    // ------------------------------------------------------------------ Movimentação

    static void Movimentacao(IEnumerable<object?[]> linhas, List<string> cab, Resultado r, string arquivo)
    {
        foreach (var l in linhas)
        {
            object? C(string nome) { int i = cab.IndexOf(nome); return i >= 0 && i < l.Length ? l[i] : null; }
            if (Data(C("DATA")) is not { } data) continue;
            var mov = Normal(Texto(C("MOVIMENTACAO")));
            bool credito = Normal(Texto(C("ENTRADA/SAIDA"))).StartsWith("C");
            // "PETR4 - PETROLEO BRASILEIRO S.A. PETROBRAS": o código vem antes do hífen.
            var produto = Texto(C("PRODUTO"));
            var ticker = Tickers.Normalizar(produto.Split(new[] { " - " }, 2, StringSplitOptions.None)[0]);
            decimal qtd = Numero(C("QUANTIDADE")), preco = Numero(C("PRECO UNITARIO")), valor = Numero(C("VALOR DA OPERACAO"));
            var corretora = Texto(C("INSTITUICAO"));

            TipoProvento? provento = mov switch
            {
                _ when mov.StartsWith("DIVIDENDO") => TipoProvento.Dividendo,
                _ when mov.StartsWith("JUROS SOBRE CAPITAL") => TipoProvento.Jcp,
                _ when mov.StartsWith("RENDIMENTO") => TipoProvento.RendimentoFii,
                _ => null,
            };
            TipoEvento? evento = mov switch
            {
                "DESDOBRO" or "DESDOBRAMENTO" => TipoEvento.Desdobramento,
                "GRUPAMENTO" => TipoEvento.Grupamento,
                "BONIFICACAO EM ATIVOS" => TipoEvento.Bonificacao,
                _ => null,
            };

            if (provento is { } tp)
            {
                if (credito && valor > 0)
                    r.Proventos.Add(new Provento { Ticker = ticker, DataPagamento = data, Tipo = tp, ValorBruto = valor });
            }
            else if (evento is { } te)
            {
                // Qtd ajuste: o delta de cotas direto, positivo na entrada e negativo na saída.
                r.Eventos.Add(new EventoCorporativo
                {
                    Ticker = ticker, Data = data, Tipo = te, QuantidadeAjuste = credito ? qtd : -qtd,
                    ValorUnitario = te == TipoEvento.Bonificacao ? preco : 0m, Descricao = "Importado da B3: " + Texto(C("MOVIMENTACAO")),
                });
            }
            else if (mov.StartsWith("LEILAO DE FRACAO"))
            {
                r.Operacoes.Add(new Operacao
                {
                    Data = data, Lado = Lado.Venda, Mercado = Mercado.Leilao, Corretora = corretora, Ticker = ticker,
                    Quantidade = qtd, Preco = preco == 0 && qtd > 0 ? Math.Round(valor / qtd, 8) : preco, Observacao = "leilão de fração (extrato B3)",
                });
            }
            else if (new[] { "CISAO", "INCORPORACAO", "FUSAO", "SUBSCRICAO", "DIREITO", "FRACAO EM ATIVOS", "RESGATE", "AMORTIZACAO", "ATUALIZACAO", "CONVERSAO" }.Any(mov.Contains))
            {
                r.Avisos.Add($"{data:dd/MM/yyyy} {ticker}: {Texto(C("MOVIMENTACAO"))} — lance à mão em Eventos corporativos (F10).");
            }
            // Liquidação e transferências de negócios já estão no relatório de Negociação.
        }
    }

    // ------------------------------------------------------------------ leitura e conversões

    static List<object?[]> Ler(string arquivo)
    {
        IConfiguration? config = null;
        if (arquivo.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            var primeira = File.ReadLines(arquivo).FirstOrDefault(l => l.Trim().Length > 0) ?? "";
            // "CSV UTF-8" do Excel ou da B3; o "CSV (separado por vírgulas)" do Excel em português é Windows-1252.
            Encoding codificacao = Encoding.UTF8;
            try { new UTF8Encoding(false, true).GetString(File.ReadAllBytes(arquivo)); }
            catch (DecoderFallbackException) { codificacao = Encoding.GetEncoding(1252); }
            config = new CsvConfiguration
            {
                Seperator = primeira.Count(c => c == ';') > primeira.Count(c => c == ',') ? ';' : ',',
                StreamReaderFunc = s => new StreamReader(s, codificacao),
            };
        }
        IEnumerable<object> linhas = MiniExcel.Query(arquivo, useHeaderRow: false, configuration: config);
        return linhas.Cast<IDictionary<string, object?>>().Select(l => l.Values.ToArray()).ToList();
    }

    static string Texto(object? v) => Convert.ToString(v, Br)?.Trim() ?? "";

    static string Normal(string s) => ReferenciaB3.SemAcento(s).ToUpperInvariant().Trim();

    /// <summary>Número da planilha ou texto pt-BR ("1.234,56", "R$ 10,00"); "-" e vazio são zero.</summary>
    static decimal Numero(object? v)
    {
        switch (v)
        {
            case null: return 0m;
            case double d: return (decimal)d;
            case decimal m: return m;
            case int or long: return Convert.ToDecimal(v);
        }
        var s = Texto(v).Replace("R$", "").Replace(" ", "");
        if (s.Length == 0 || s == "-") return 0m;
        // Sem vírgula, um ponto seguido de três dígitos é separador de milhar ("1.234"); senão é decimal ("32.5").
        if (!s.Contains(',') && s.Contains('.') && s.Length - s.LastIndexOf('.') - 1 != 3)
            return decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture);
        return decimal.Parse(s, NumberStyles.Number, Br);
    }

    static DateTime? Data(object? v) => v switch
    {
        DateTime d => d.Date,
        double oa => DateTime.FromOADate(oa).Date,
        _ => DateTime.TryParseExact(Texto(v), new[] { "dd/MM/yyyy", "dd/MM/yy", "yyyy-MM-dd" }, Br, DateTimeStyles.None, out var d) ? d : null,
    };
}
