using WelraFen.Core.Calculo;
using WelraFen.Core.Dados;
using WelraFen.Core.Notas;

namespace WelraFen.App;

/// <summary>A carteira aberta, a base de ativos B3 (uma para todas as carteiras) e a apuração, refeita após Invalidar.</summary>
public sealed class Sessao : IDisposable
{
    private static readonly Lazy<ReferenciaB3> RefCompartilhada = new(() => new ReferenciaB3(Caminhos.ReferenciaB3));
    private (ResultadoMotor motor, List<ApuracaoMes> meses)? _apuracao;

    public Carteira Carteira { get; }
    public ReferenciaB3 Ref => RefCompartilhada.Value;
    public ResultadoMotor Motor => (_apuracao ??= Carteira.Apurar()).motor;
    public List<ApuracaoMes> Meses => (_apuracao ??= Carteira.Apurar()).meses;

    public Sessao(string arquivo)
    {
        Carteira = Carteira.Abrir(arquivo);
        // O arquivo aberto vai para o topo da lista de recentes, sem repetir.
        var caminho = Path.GetFullPath(arquivo);
        var lista = Recentes().Where(a => !string.Equals(a, caminho, StringComparison.OrdinalIgnoreCase)).Prepend(caminho).Take(10);
        try { File.WriteAllLines(Caminhos.Recentes, lista); } catch (IOException) { }
    }

    /// <summary>Depois de gravar algo na carteira: a próxima leitura de Motor ou Meses apura de novo.</summary>
    public void Invalidar() => _apuracao = null;

    /// <summary>Carteiras abertas antes, da mais recente para a mais antiga, só as que ainda existem.</summary>
    public static List<string> Recentes() =>
        File.Exists(Caminhos.Recentes) ? File.ReadAllLines(Caminhos.Recentes).Where(File.Exists).ToList() : new();

    public void Dispose() => Carteira.Dispose();
}
