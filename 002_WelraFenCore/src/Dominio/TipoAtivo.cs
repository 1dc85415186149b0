namespace WelraFen.Core.Dominio;

/// <summary>Classificacao do ativo.</summary>
public enum TipoAtivo
{
    /// <summary>
    /// Zero, so an unset type reads as Indefinido. SugerirAtivo never lets a reference result of
    /// Indefinido replace the type derived from the code.
    /// </summary>
    Indefinido = 0,
    Acao = 1,
    Unit = 2,
    Bdr = 3,
    Etf = 4,
    Fii = 5,
    Fiagro = 6,
    Opcao = 7,
    FiInfra = 8,
    EtfRendaFixa = 9,
    Ouro = 10,
    Direito = 11,
    Futuro = 12
}

/// <summary>
/// Groups the types by how they are taxed and displayed.
/// </summary>
public static class TipoAtivoExt
{
    /// <summary>FII/Fiagro.</summary>
    public static bool EhFundoImobiliario(this TipoAtivo t) => t is TipoAtivo.Fii or TipoAtivo.Fiagro;

    /// <summary>Acao/Unit (mercado vista) participa da isencao de R$20 mil/mes de vendas.</summary>
    public static bool EhAcaoParaIsencao(this TipoAtivo t) => t is TipoAtivo.Acao or TipoAtivo.Unit;

    /// <summary>FI-Infra e ETF de renda fixa ficam fora da apuracao mensal.</summary>
    public static bool ForaDaApuracao(this TipoAtivo t) => t is TipoAtivo.FiInfra or TipoAtivo.EtfRendaFixa;

    /// <summary>Descricao humana do tipo.</summary>
    public static string Nome(this TipoAtivo t) => t switch
    {
        TipoAtivo.Acao => "Ação",
        TipoAtivo.Unit => "Unit",
        TipoAtivo.Bdr => "BDR",
        TipoAtivo.Etf => "ETF de ações",
        TipoAtivo.Fii => "FII",
        TipoAtivo.Fiagro => "Fiagro",
        TipoAtivo.Opcao => "Opção",
        TipoAtivo.FiInfra => "FI-Infra",
        TipoAtivo.EtfRendaFixa => "ETF renda fixa",
        TipoAtivo.Ouro => "Ouro",
        TipoAtivo.Direito => "Direito de subscrição",
        TipoAtivo.Futuro => "Futuro BM&F",
        _ => "Indefinido",
    };
}
