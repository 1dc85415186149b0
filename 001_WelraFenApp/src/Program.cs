using System.Globalization;
using WelraFen.App.Forms;
using WelraFen.App.Licenca;
using WelraFen.App.Ui;

namespace WelraFen.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("pt-BR");
        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");

        var lic = new LicencaManager();
        if (!lic.PodeUsar)
        {
            using (var f = new AtivacaoForm(lic)) f.ShowDialog();
            if (!lic.PodeUsar) return;
        }
        // Um lembrete por dia: o do teste grátis no fim, ou o da assinatura perto de vencer.
        if (lic.DeveLembrarTrial())
        {
            UiTheme.Info(null, $"Seu teste grátis termina em {lic.DiasRestantes} dia(s). Assine em \"Assinatura / Ativação\" para continuar usando.");
            lic.RegistrarLembrete();
        }
        else if (lic.DeveLembrarRenovacao())
        {
            UiTheme.Info(null, $"Sua assinatura vence em {Math.Max(0, lic.DiasAteVencer)} dia(s). Renove em \"Assinatura / Ativação\" para não travar.");
            lic.RegistrarLembrete();
        }
        if (lic.PrecisaRevalidar)
            Task.Run(async () =>
            {
                var r = await AtivacaoOnline.VerificarAsync(lic.CodigoInstalacao, lic.Email);
                lic.AplicarRevalidacao(r.Conectou, r.Ok, r.ValidoAte, r.Assinatura);
            });

        using var carteiras = new CarteirasForm();
        if (carteiras.ShowDialog() != DialogResult.OK || carteiras.Escolhida is null) return;
        using var sessao = new Sessao(carteiras.Escolhida);
        Application.Run(new JanelaPrincipal(sessao, lic));
    }
}
