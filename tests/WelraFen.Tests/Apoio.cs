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
