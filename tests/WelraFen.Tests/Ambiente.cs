using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelraFen.Tests;

/// <summary>Os arquivos de licença do usuário (LocalApplicationData) ficam num diretório temporário durante os testes.</summary>
internal static class Ambiente
{
    [ModuleInitializer]
    internal static void Isolar()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "wf-dados-" + Guid.NewGuid().ToString("N")));
    }
}
