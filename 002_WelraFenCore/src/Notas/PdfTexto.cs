using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace WelraFen.Core.Notas;

/// <summary>Extrai texto de PDFs de nota (SINACOR) com layout preservado.</summary>
public static class PdfTexto
{
    public sealed class PdfProtegidoException(string msg) : Exception(msg);

    public static List<string> ExtrairPaginas(string caminho, IEnumerable<string>? senhas = null)
    {
        // Opening without a password is tried first; blank and repeated passwords are dropped.
        var tentativas = new List<string?> { null };
        if (senhas is not null) tentativas.AddRange(senhas.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        Exception? ultima = null;
        foreach (var senha in tentativas)
        {
            try
            {
                using var doc = PdfDocument.Open(caminho, senha is null ? new ParsingOptions() : new() { Password = senha });
                return doc.GetPages().Select(Linhas).ToList();
            }
            catch (Exception ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
                || ex.GetType().Name.Contains("Password") || ex.GetType().Name.Contains("Encrypt"))
            { ultima = ex; }
        }
        // Reached only when every attempt failed on a password; the last library message is
        // appended.
        throw new PdfProtegidoException("PDF protegido por senha. Informe o CPF da carteira (a maioria das corretoras usa os 3 primeiros dígitos) ou a senha do arquivo." + (ultima is null ? "" : " (" + ultima.Message + ")"));
    }

    /// <summary>Agrupa palavras por linha (topo→base) e ordena da esquerda para a direita.</summary>
    static string Linhas(Page p)
    {
        var palavras = p.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
        if (palavras.Count == 0) return "";
        var linhas = new List<(double Y, List<Word> Palavras)>();
        // PDF Y grows upward, so descending Bottom reads top to bottom; left-to-right order here
        // does not settle final order, which is sorted again below.
        foreach (var pal in palavras.OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left))
        {
            // A word joins the first line whose Y is within 45% of its height (at least 2 points),
            // absorbing small baseline shifts such as superscripts.
            var y = pal.BoundingBox.Bottom; var tol = Math.Max(2d, pal.BoundingBox.Height * 0.45);
            var linha = linhas.FirstOrDefault(x => Math.Abs(x.Y - y) <= tol);
            if (linha.Palavras is null) linhas.Add((y, new List<Word> { pal })); else linha.Palavras.Add(pal);
        }
        var sb = new StringBuilder();
        // Lines come out top to bottom, one per text line, so the parser can split on '\n'.
        // Words a space apart are joined by one space; a gap wider than the font size (a column
        // break) becomes two spaces.
        foreach (var (_, doLinha) in linhas.OrderByDescending(l => l.Y))
        {
            Word? anterior = null;
            foreach (var w in doLinha.OrderBy(w => w.BoundingBox.Left))
            {
                if (anterior is not null)
                    sb.Append(w.BoundingBox.Left - anterior.BoundingBox.Right > w.Letters[0].PointSize ? "  " : " ");
                sb.Append(w.Text);
                anterior = w;
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
