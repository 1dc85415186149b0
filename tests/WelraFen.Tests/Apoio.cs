using WelraFen.Core.Dados;
using WelraFen.Core.Dominio;

namespace WelraFen.Tests;

/// <summary>Carteira temporária (.hirpf) e atalhos para lançar operações como o programa grava.</summary>
public sealed class CarteiraTemp : IDisposable
{
    public string Pasta { get; } = Path.Combine(Path.GetTempPath(), "wf-" + Guid.NewGuid().ToString("N"));
    public Carteira C { get; }

    public CarteiraTemp()
    {
        Directory.CreateDirectory(Pasta);
        C = Carteira.Criar(Path.Combine(Pasta, "teste" + Carteira.Extensao), "Maria Teste", "123.456.789-09");
    }

    public Operacao Op(string data, char lado, string ticker, decimal qtd, decimal preco, decimal custos = 0, Mercado mercado = Mercado.Vista)
    {
        var o = new Operacao { Data = DateTime.Parse(data), Lado = (Lado)lado, Ticker = ticker, Quantidade = qtd, Preco = preco, Custos = custos, Mercado = mercado, Corretora = "XP" };
        C.SalvarOperacao(o);
        return o;
    }

    public void Dispose()
    {
        C.Dispose();
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
    }
}

/// <summary>Escreve PDFs de teste: cada página é uma lista de linhas de texto, de cima para baixo.</summary>
public static class PdfTeste
{
    public static string Escrever(string caminho, params string[][] paginas)
    {
        var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
        var fonte = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        foreach (var linhas in paginas)
        {
            var pagina = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
            double y = 800;
            foreach (var l in linhas) { pagina.AddText(l, 9, new UglyToad.PdfPig.Core.PdfPoint(30, y), fonte); y -= 14; }
        }
        File.WriteAllBytes(caminho, builder.Build());
        return caminho;
    }

    /// <summary>Todo o texto de um PDF, página após página.</summary>
    public static string Ler(string caminho) => string.Join("\n", WelraFen.Core.Notas.PdfTexto.ExtrairPaginas(caminho));
}
