namespace WelraFen.App.Telas;

public sealed partial class TelaBaseB3
{
    /// <summary>Baixa e importa o ano anterior e o atual.</summary>
    private Task Baixar() => Baixar(DateTime.Today.Year - 1);

    /// <summary>
    /// Baixa da B3 o COTAHIST de cada ano, de <paramref name="desde"/> até o atual, para a pasta de
    /// downloads, e importa cada arquivo numa thread de trabalho. Sem internet, o erro vai para o log.
    /// </summary>
    private async Task Baixar(int desde)
    {
        _rodando = true;
        _baixar.Enabled = _arquivo.Enabled = false;
        try
        {
            for (int ano = desde; ano <= DateTime.Today.Year; ano++)
            {
                var prog = new Progress<string>(Log);
                var zip = await _s.Ref.BaixarCotahistAsync(ano, Caminhos.Cotahist, prog);
                await Task.Run(() => _s.Ref.ImportarCotahist(zip, prog));
            }
        }
        catch (Exception ex) { Log("ERRO: " + ex.Message); }
        finally { _rodando = false; _baixar.Enabled = _arquivo.Enabled = true; Atualizar(); }
    }
}
