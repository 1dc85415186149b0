namespace WelraFen.Core.Calculo;

/// <summary>
/// Agenda de pagamento dos DARFs de IRRF sobre operacoes comuns (swing trade),
/// com situacao em aberto / pago / vencido.
/// </summary>
public static class AgendaDarf
{
    public enum SituacaoDarf { EmAberto, Vencido, Pago }

    public sealed record Pendencia(
        string Competencia,
        int Ano, int Mes,
        decimal Valor,
        DateTime Vencimento,
        SituacaoDarf Situacao,
        int DiasParaVencer)
    {
        /// <summary>Vence nos proximos dias ou ja esta vencido e nao pago.</summary>
        public bool Urgente => Situacao == SituacaoDarf.Vencido ||
            (Situacao == SituacaoDarf.EmAberto && DiasParaVencer <= 7);
    }

    /// <summary>Calcula a situacao de cada mes com apuracao de ganho.</summary>
    public static List<Pendencia> Pendencias(
        IEnumerable<ApuracaoMes> meses,
        IEnumerable<Dominio.DarfPago> pagos,
        DateTime hoje)
    {
        // Paid status matches by competence string alone, so the value paid is not compared with
        // the amount due.
        var pagosSet = pagos.Select(p => p.Competencia).ToHashSet();
        var lista = new List<Pendencia>();
        // Months with no tax due produce no entry; output is chronological.
        foreach (var m in meses.Where(m => m.ValorDarf > 0).OrderBy(m => m.Ano).ThenBy(m => m.Mes))
        {
            // Paid takes precedence, so a slip paid late is reported as paid rather than overdue.
            var situacao = pagosSet.Contains(m.Competencia) ? SituacaoDarf.Pago
                         : (hoje.Date > m.VencimentoDarf.Date) ? SituacaoDarf.Vencido
                         : SituacaoDarf.EmAberto;
            lista.Add(new Pendencia(m.Competencia, m.Ano, m.Mes, m.ValorDarf,
                m.VencimentoDarf, situacao, (m.VencimentoDarf.Date - hoje.Date).Days));
        }
        return lista;
    }

    /// <summary>Pendencias que pedem aviso: vencidas ou a vencer em ate <paramref name="diasAviso"/> dias (e nao pagas).</summary>
    public static List<Pendencia> ParaAvisar(
        IEnumerable<ApuracaoMes> meses,
        IEnumerable<Dominio.DarfPago> pagos,
        DateTime hoje,
        int diasAviso = 7)
        => Pendencias(meses, pagos, hoje)
            .Where(p => p.Situacao != SituacaoDarf.Pago &&
                (p.Situacao == SituacaoDarf.Vencido || p.DiasParaVencer <= diasAviso))
            .ToList();
}
