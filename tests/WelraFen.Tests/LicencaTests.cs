/*
 * Exercises LicencaManager against the real license files in the per-user and the machine-wide
 * application data folders. The fixture snapshots those files, deletes them before each test, and
 * on Dispose deletes whatever the test wrote and restores the snapshot. Gravar changes a private
 * date by reflection and calls the private Salvar, so the file is written in the manager's own
 * format. Each new LicencaManager then reloads its state from disk.
 */
using System.Reflection;
using WelraFen.App.Licenca;

namespace WelraFen.Tests;

/// <summary>Regras da licença, pelo LicencaManager do programa e pelos arquivos que ele grava.</summary>
public sealed class LicencaTests : IDisposable
{
    /// <summary>
    /// Index 0 is the per-user file, which the tamper test overwrites.
    /// </summary>
    static readonly string[] Arquivos =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyroTec", "WelraFen", "lic.dat"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyroTec", "WelraFen", "lic.dat"),
    ];
    /// <summary>
    /// Field initializers run before the constructor body, so the snapshot is taken before the
    /// constructor deletes the files.
    /// </summary>
    readonly Dictionary<string, byte[]> _antes = Arquivos.Where(File.Exists).ToDictionary(a => a, File.ReadAllBytes);

    public LicencaTests() { foreach (var a in Arquivos) File.Delete(a); }

    public void Dispose()
    {
        foreach (var a in Arquivos) File.Delete(a);
        // Files that did not exist before the test stay deleted.
        foreach (var (a, b) in _antes) File.WriteAllBytes(a, b);
    }

    /// <summary>Regrava o arquivo de licença pelo próprio LicencaManager, com a data de primeiro ou último uso mudada.</summary>
    static void Gravar(LicencaManager l, string campo, DateTime data)
    {
        // The null-forgiving operator means that a renamed field or method makes this throw
        // instead of being skipped quietly.
        typeof(LicencaManager).GetField(campo, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(l, data);
        typeof(LicencaManager).GetMethod("Salvar", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(l, null);
    }

    [Fact]
    public void TesteGratisContaOsDiasDesdeOPrimeiroUso()
    {
        var l = new LicencaManager();
        // A fresh install starts the trial with 7 days left.
        Assert.Equal((EstadoLicenca.Trial, 7, true), (l.Estado, l.DiasRestantes, l.PodeUsar));

        // First use 5 days ago leaves 7 − 5 = 2 days, and the reminder is expected at that point;
        // at 7 days the trial has expired.
        Gravar(l, "_primeira", DateTime.Today.AddDays(-5));
        var depois = new LicencaManager();
        Assert.Equal((EstadoLicenca.Trial, 2), (depois.Estado, depois.DiasRestantes));
        Assert.True(depois.DeveLembrarTrial());

        Gravar(depois, "_primeira", DateTime.Today.AddDays(-7));
        var fim = new LicencaManager();
        Assert.Equal((EstadoLicenca.Expirado, false), (fim.Estado, fim.PodeUsar));
    }

    [Fact]
    public void RelogioVoltadoParaTrasOuArquivoAlteradoDaoAdulterado()
    {
        // A last-use date in the future looks like a clock turned back.
        Gravar(new LicencaManager(), "_ultima", DateTime.Today.AddDays(3));
        Assert.Equal(EstadoLicenca.Adulterado, new LicencaManager().Estado);

        foreach (var a in Arquivos) File.Delete(a);
        new LicencaManager();
        // Replaces the per-user file with valid Base64 of three arbitrary bytes, which must block
        // use.
        File.WriteAllText(Arquivos[0], Convert.ToBase64String(new byte[] { 1, 2, 3 }));
        Assert.False(new LicencaManager().PodeUsar);
    }

    [Fact]
    public async Task SerialInventadoERespostasDoServidorNaoTiramDoTeste()
    {
        var l = new LicencaManager();
        // First use one day ago leaves 6 days; after the invented serial and the failed online
        // calls, both this instance and a fresh reload must still show 6 trial days and no serial.
        Gravar(l, "_primeira", DateTime.Today.AddDays(-1));
        l = new LicencaManager();

        Assert.False(l.Ativar("ABCD-EFGH-JKLM-NPQR", DateTime.Today.AddYears(1), "maria@exemplo.com", "c2VtIGFzc2luYXR1cmE="));
        var ativar = await AtivacaoOnline.AtivarAsync(l.CodigoInstalacao, "maria@exemplo.com");
        var verificar = await AtivacaoOnline.VerificarAsync(l.CodigoInstalacao, "maria@exemplo.com");
        var renovar = await AtivacaoOnline.RenovarAsync(l.CodigoInstalacao, "maria@exemplo.com", "mensal");
        l.AplicarRevalidacao(verificar.Conectou, verificar.Ok, verificar.ValidoAte, verificar.Assinatura);

        Assert.False(ativar.Ok || verificar.Ok || renovar.Ok);
        Assert.Equal((EstadoLicenca.Trial, 6), (l.Estado, l.DiasRestantes));
        var recarregada = new LicencaManager();
        Assert.Equal((EstadoLicenca.Trial, 6, null), (recarregada.Estado, recarregada.DiasRestantes, recarregada.Serial));
    }
}
