namespace WelraFen.App.Licenca;

public enum EstadoLicenca
{
    /// <summary>Teste grátis de <see cref="LicencaManager.DiasTrial"/> dias em curso.</summary>
    Trial,
    /// <summary>Serial válido e assinatura em dia (ou na tolerância offline).</summary>
    Ativado,
    /// <summary>Serial válido, mas a assinatura venceu ou foi recusada.</summary>
    Vencido,
    /// <summary>Teste grátis acabou.</summary>
    Expirado,
    /// <summary>Arquivo de licença alterado ou relógio voltado para trás.</summary>
    Adulterado,
}
