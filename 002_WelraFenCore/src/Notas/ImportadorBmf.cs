using System.Globalization;
using System.Text.RegularExpressions;
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Notas;

/// <summary>
/// Lê notas de corretagem da BM&amp;F (mercado futuro: WIN, WDO, IND, DOL...) e dá um resultado por
/// nota: ajuste day trade e ajuste de posição, cada um líquido das despesas da nota, com o IRRF.
/// Um arquivo que não é nota BM&amp;F não dá resultados nem avisos (segue para o leitor SINACOR).
/// </summary>
public static class ImportadorBmf
{
    public sealed class Resultado
    {
        public List<ResultadoBmf> Resultados { get; } = new();
        public List<string> Avisos { get; } = new();
    }

    static readonly CultureInfo Br = new("pt-BR");
    static readonly Regex RxContrato = new(@"^(?:\S+\s+)?[CV]\s+(?<merc>[A-Z]{3})\s?[FGHJKMNQUVXZ]\d{2}\b", RegexOptions.Multiline);
    const string Numero = @"-?\d{1,3}(?:\.\d{3})*,\d{2}|-?\d+,\d{2}";
    /// <summary>Um valor com o seu "C"/"D" opcional ("92,00 | C"), sem passar da linha.</summary>
    const string ValorDc = @"(?<v>" + Numero + @")[^\S\n]*\|?[^\S\n]*(?<dc>[CD])?\b";

    /// <summary>Nota em leitura: somas de todas as suas páginas.</summary>
    sealed class NotaBmf
    {
        public ResultadoBmf R = new();
        public SortedSet<string> Mercadorias = new();
        public decimal? AjusteDayTrade, AjustePosicao, Despesas, IrrfDayTrade, Irrf;
    }

    public static Resultado LerPdf(string arquivo, IEnumerable<string>? senhas = null)
    {
        var resultado = new Resultado();
        var nome = Path.GetFileName(arquivo);
        List<string> paginas;
        try { paginas = PdfTexto.ExtrairPaginas(arquivo, senhas); }
        catch (PdfTexto.PdfProtegidoException ex) { resultado.Avisos.Add($"{nome}: {ex.Message}"); return resultado; }
        // Um arquivo que nem abre não é reconhecido aqui; o leitor SINACOR relata o erro.
        catch (Exception) { return resultado; }

        var notas = new List<NotaBmf>();
        NotaBmf? atual = null; string? chave = null;
        for (int i = 0; i < paginas.Count; i++)
        {
            var pag = paginas[i];
            if (string.IsNullOrWhiteSpace(pag) || !ParserSinacor.PareceBmf(pag)) continue;
            var (num, data) = ParserSinacor.Cabecalho(pag);
            if (num is null || data is null)
            {
                resultado.Avisos.Add($"{nome}: página {i + 1} parece nota BM&F, mas sem número/data da nota — não lida.");
                continue;
            }
            // Uma nota pode ocupar várias páginas: número e data do pregão ligam cada página à nota.
            var ch = num + "|" + data.Value.ToString("yyyyMMdd");
            if (ch != chave)
            {
                atual = new NotaBmf { R = new ResultadoBmf { Data = data.Value, NotaNumero = num, Corretora = ParserSinacor.Corretora(pag) } };
                notas.Add(atual); chave = ch;
            }
            foreach (Match m in RxContrato.Matches(pag)) atual!.Mercadorias.Add(m.Groups["merc"].Value);
            atual!.AjusteDayTrade = Valor(pag, @"Ajuste\s+day\s*trade", true) ?? atual.AjusteDayTrade;
            atual.AjustePosicao = Valor(pag, @"Ajuste\s+de\s+posi[çc][ãa]o", true) ?? atual.AjustePosicao;
            atual.Despesas = Valor(pag, @"Total\s+(?:(?:das\s+)?despesas|de\s+custos\s+operacionais)", false) ?? atual.Despesas;
            atual.IrrfDayTrade = Valor(pag, @"IRRF\s+Day\s*Trade\s*\(proj\.?\)", false) ?? atual.IrrfDayTrade;
            atual.Irrf = Valor(pag, @"\bIRRF", false) ?? atual.Irrf;
        }

        foreach (var n in notas)
        {
            var r = n.R;
            if (n.AjusteDayTrade is null && n.AjustePosicao is null)
            {
                resultado.Avisos.Add($"{nome}: nota BM&F {r.NotaNumero} de {r.Data:dd/MM/yyyy} sem \"Ajuste day trade\" nem \"Ajuste de posição\" — lance em Resultados BM&F.");
                continue;
            }
            decimal dt = n.AjusteDayTrade ?? 0m, pos = n.AjustePosicao ?? 0m, desp = n.Despesas ?? 0m;
            // As despesas se repartem entre day trade e posição na proporção dos ajustes; sem ajuste, vão para a posição.
            decimal total = Math.Abs(dt) + Math.Abs(pos);
            decimal despDt = total == 0 ? 0m : Math.Round(desp * Math.Abs(dt) / total, 2, MidpointRounding.AwayFromZero);
            r.ResultadoDayTrade = dt - despDt;
            r.ResultadoComum = pos - (desp - despDt);
            r.IrrfDayTrade = n.IrrfDayTrade ?? 0m;
            r.IrrfComum = n.Irrf ?? 0m;
            r.Mercadoria = n.Mercadorias.Count == 0 ? null : string.Join(", ", n.Mercadorias);
            resultado.Resultados.Add(r);
        }
        return resultado;
    }

    /// <summary>
    /// Valor logo após o rótulo, na mesma linha; senão, no layout das notas reais (uma linha de
    /// rótulos e, abaixo, uma de valores na mesma ordem), o valor da posição do rótulo na sua linha.
    /// Com sinal, "D" (débito) o torna negativo e "C" positivo.
    /// </summary>
    static decimal? Valor(string pag, string rotulo, bool comSinal)
    {
        var m = Regex.Match(pag, rotulo + @"[^\S\n]*:?[^\S\n]*" + ValorDc, RegexOptions.IgnoreCase);
        if (!m.Success) m = ValorAbaixo(pag, rotulo);
        if (m is not { Success: true }) return null;
        var v = Math.Abs(decimal.Parse(m.Groups["v"].Value, NumberStyles.Number, Br));
        return comSinal && m.Groups["dc"].Value.Equals("D", StringComparison.OrdinalIgnoreCase) ? -v : v;
    }

    /// <summary>Os rótulos de uma linha se separam por colunas (dois espaços ou mais, ver PdfTexto).</summary>
    static Match? ValorAbaixo(string pag, string rotulo)
    {
        var linhas = pag.Split('\n');
        for (int i = 0; i + 1 < linhas.Length; i++)
        {
            var rotulos = Regex.Split(linhas[i].Trim(), @"\s{2,}");
            int k = Array.FindIndex(rotulos, r => Regex.IsMatch(r, "^(?:" + rotulo + ")$", RegexOptions.IgnoreCase));
            var valores = Regex.Matches(linhas[i + 1], ValorDc);
            if (k >= 0 && valores.Count == rotulos.Length) return valores[k];
        }
        return null;
    }
}
