namespace WelraFen.App;

/// <summary>Pastas de dados: C:\WelraFen no Windows; sem drive C:, WelraFen na pasta do usuário.</summary>
public static class Caminhos
{
    public static string Raiz { get; } = Directory.Exists(@"C:\")
        ? @"C:\WelraFen"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "WelraFen");

    public static string Carteiras => Pasta("carteiras");
    public static string SelicCache => Path.Combine(Pasta("cache"), "selic.json");
    public static string ReferenciaB3 => Path.Combine(Pasta("base"), "referencia_b3.db");
    public static string Cotahist => Pasta(Path.Combine("base", "cotahist"));
    public static string Recentes => Path.Combine(Pasta(""), "recentes.txt");

    private static string Pasta(string nome)
    {
        var p = Path.Combine(Raiz, nome);
        Directory.CreateDirectory(p);
        return p;
    }
}
