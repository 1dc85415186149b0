using WelraFen.Core.Dominio;

namespace WelraFen.Core.Calculo;

/// <summary>
/// Apuração mensal de ganhos líquidos em renda variável: operações comuns, day trade e FII.
/// Vendas de ações no mês até <see cref="LimiteIsencao"/> isentam os ganhos de ações à vista
/// em operações comuns. Prejuízos são compensados nos meses seguintes, o IRRF abate o imposto
/// devido e o excedente corre para os meses seguintes do mesmo ano. Imposto abaixo de
/// <see cref="DarfMinimo"/> é acumulado para o próximo mês.
/// </summary>
public static class ApuracaoMensal
{
    public const string CodigoReceita = "6015";

    public const decimal LimiteIsencao = 20000m;

    public const decimal DarfMinimo = 10m;

    /// <summary>
    /// Calcula a apuração mensal a partir do resultado do motor, mês a mês, do primeiro ao último
    /// mês com movimento, IRRF ou saldo inicial.
    /// </summary>
    /// <param name="motor">Resultado do motor de cálculo (realizações segmentadas).</param>
    /// <param name="saldo">Prejuízos e imposto acumulado herdados; aplicados a partir do mês do saldo.</param>
    /// <param name="dataReferencia">Mês de referência da apuração.</param>
    /// <param name="config">Feriados municipais e isenção PME (opcional).</param>
    /// <returns>Uma <see cref="ApuracaoMes"/> por mês do intervalo, em ordem (vazio sem movimento).</returns>
    public static List<ApuracaoMes> Calcular(
        ResultadoMotor motor,
        SaldoInicial? saldo,
        DateTime dataReferencia,
        ConfigApuracao? config = null)
    {
        config ??= ConfigApuracao.Vazia;
        var meses = new List<ApuracaoMes>();

        // Month keys come from realizations, monthly share sales, withheld tax and movements, so a
        // month with only withheld tax or only a movement still gets a row.
        var chaves = motor.Realizacoes.Select(r => (r.Data.Year, r.Data.Month))
            .Concat(motor.VendasAcoesMes.Keys)
            .Concat(motor.Irrf.Keys)
            .Concat(motor.Movimentos.Select(m => (m.Data.Year, m.Data.Month)))
            .ToList();
        // The opening-balance month widens the range, so the balance can be the earliest month
        // even with no trades.
        if (saldo is not null)
            chaves.Add((saldo.Data.Year, saldo.Data.Month));
        // With no month at all the result is an empty list, and the Min and Max calls below never
        // run on an empty sequence.
        if (chaves.Count == 0) return meses;

        var inicio = chaves.Min(m => new DateTime(m.Item1, m.Item2, 1));
        var fim = chaves.Max(m => new DateTime(m.Item1, m.Item2, 1));

        // These running balances carry across every month of the range, year boundaries included;
        // only the withheld-tax carries are reset in January.
        decimal prejComum = 0, prejDayTrade = 0, prejFii = 0, acumulado = 0;
        decimal irrfDtMeses = 0, irrf11MA = 0, irrfFiiMeses = 0;
        var saldoAplicado = false;

        var realPorMes = motor.Realizacoes
            .GroupBy(r => (r.Data.Year, r.Data.Month))
            .ToDictionary(g => g.Key, g => g.ToList());

        for (var mes = inicio; mes <= fim; mes = mes.AddMonths(1))
        {
            // The opening balance is added once, in the first iterated month that is on or after
            // its own month.
            if (!saldoAplicado && saldo is not null)
            {
                var inicioSaldo = new DateTime(saldo.Data.Year, saldo.Data.Month, 1);
                if (mes >= inicioSaldo)
                {
                    prejComum += saldo.PrejuizoComum;
                    prejDayTrade += saldo.PrejuizoDayTrade;
                    prejFii += saldo.PrejuizoFii;
                    acumulado += saldo.ImpostoAcumuladoMenor10;
                    saldoAplicado = true;
                }
            }

            // Excess withheld tax only carries within the same calendar year; loss balances and
            // the sub-minimum accumulation are not reset here.
            if (mes.Month == 1)
            {
                irrfDtMeses = 0m; irrf11MA = 0m;
                irrfFiiMeses = 0m;
            }

            var chave = (Ano: mes.Year, Mes: mes.Month);
            var ap = new ApuracaoMes { Ano = mes.Year, Mes = mes.Month };
            var real = realPorMes.GetValueOrDefault(chave) ?? new List<Realizacao>();
            // A month with only withheld tax or only a movement gets TemMovimento false but still
            // produces a row.
            ap.TemMovimento = real.Count > 0 || motor.VendasAcoesMes.ContainsKey(chave);

            ap.VendasAcoes = motor.VendasAcoesMes.GetValueOrDefault(chave);
            // Small-business exempt gains are summed here and never enter the taxable columns
            // below; a net loss among them shows as zero, not negative.
            ap.GanhoIsentoPme = R2(Math.Max(0m, real.Where(r => r.IsentaPme).Sum(r => r.Ganho)));

            // Isenção de vendas até R$ 20.000 no mês: só ações à vista em operações comuns.
            // Day trade e demais mercados não são isentos.
            var ganhoAcoes = R2(real.Where(r => r.Modalidade == Modalidade.Comum
                    && r.Tipo.EhAcaoParaIsencao() && !r.VendaPorExercicio
                    && !r.IsentaPme
                    && r.Mercado == Mercado.Vista)
                .Sum(r => r.Ganho));
            // The exemption is applied only when the exempt-eligible gain is positive, so a net
            // loss on those trades still flows into the regular column for offsetting.
            var aplicouIsencao = ap.Isento && ganhoAcoes > 0m;
            if (aplicouIsencao) ap.GanhoIsentoAcoes = ganhoAcoes;

            foreach (var r in real)
            {
                if (r.Tipo.ForaDaApuracao() || r.IsentaPme) continue;
                if (r.Modalidade == Modalidade.Fii)
                {
                    ap.FiiResultado += r.Ganho;
                    continue;
                }
                // This filter must match the ganhoAcoes filter above, otherwise a gain would be
                // both exempt and taxed, or dropped from both.
                if (aplicouIsencao && r.Modalidade == Modalidade.Comum
                    && r.Tipo.EhAcaoParaIsencao() && !r.VendaPorExercicio
                    && r.Mercado == Mercado.Vista)
                    continue;

                var col = r.Modalidade == Modalidade.DayTrade ? ap.DayTrade : ap.Comum;
                if (r.Mercado == Mercado.Termo) col.Termo += r.Ganho;
                else if (r.Mercado == Mercado.FuturoBmf) col.Futuros += r.Ganho;
                else switch (r.Tipo)
                {
                    case TipoAtivo.Opcao: col.Opcoes += r.Ganho; break;
                    case TipoAtivo.Ouro: col.VistaOuro += r.Ganho; break;
                    default: col.VistaAcoes += r.Ganho; break;
                }
            }
            // Columns are rounded before loss offsetting, so the bases and carried losses stay at
            // cents.
            Arredondar(ap.Comum);
            Arredondar(ap.DayTrade);

            ap.FiiResultado = R2(ap.FiiResultado);

            // 6.03/7.03 só consideram prejuízo de meses anteriores — nada do ganho do mês.
            Compensar(ap.Comum, ref prejComum);
            Compensar(ap.DayTrade, ref prejDayTrade);

            ap.TotalImpostoDevido = ap.Comum.ImpostoDevido + ap.DayTrade.ImpostoDevido;

            var irrf = motor.Irrf.GetValueOrDefault(chave) ?? new IrrfMes();
            ap.IrrfDtMes = R2(irrf.DayTradeComum);
            ap.IrrfDtMesesAnteriores = irrfDtMeses;
            ap.Irrf11033Mes = R2(irrf.OperacoesComum);
            ap.Irrf11033MesesAnteriores = irrf11MA;

            // O IRRF abate o imposto devido; o excedente fica a compensar nos meses seguintes.
            var restante = ap.TotalImpostoDevido;

            // Day-trade withheld tax is consumed first and the other withheld tax only from what
            // remains. Example: tax due 30, day-trade withheld 10, other withheld 25 leaves 5 of
            // the other to carry.
            var dtIrrf = ap.IrrfDtMes + ap.IrrfDtMesesAnteriores;
            var dtUsado = Math.Min(dtIrrf, restante);
            restante -= dtUsado;
            ap.IrrfDtACompensar = irrfDtMeses = dtIrrf - dtUsado;

            var r11Irrf = ap.Irrf11033Mes + ap.Irrf11033MesesAnteriores;
            var r11Usado = Math.Min(r11Irrf, restante);
            restante -= r11Usado;
            ap.Irrf11033ACompensar = irrf11MA = r11Irrf - r11Usado;

            ap.ImpostoAPagarRv = restante;

            // ---- FII: apuração separada das colunas 6/7, com prejuízo e IRRF próprios.
            ap.FiiPrejuizoAnterior = prejFii;
            // Real-estate fund losses offset only real-estate fund gains, at a flat 20%, with
            // their own withheld-tax carry.
            if (ap.FiiResultado > 0)
            {
                var usadoF = Math.Min(prejFii, ap.FiiResultado);
                ap.FiiBaseCalculo = ap.FiiResultado - usadoF;
                prejFii -= usadoF;
            }
            else prejFii += -ap.FiiResultado;
            ap.FiiPrejuizoACompensar = prejFii;
            ap.FiiImpostoDevido = R2(ap.FiiBaseCalculo * 0.20m);
            ap.FiiIrrfMes = R2(irrf.OperacoesFii + irrf.DayTradeFii);
            ap.FiiIrrfMesesAnteriores = irrfFiiMeses;
            var fiiIrrf = ap.FiiIrrfMes + ap.FiiIrrfMesesAnteriores;
            var fiiUsado = Math.Min(fiiIrrf, ap.FiiImpostoDevido);
            ap.FiiIrrfACompensar = irrfFiiMeses = fiiIrrf - fiiUsado;
            ap.FiiImpostoAPagar = ap.FiiImpostoDevido - fiiUsado;

            ap.AcumuladoMesesAnteriores = acumulado;
            // Example: 6.00 due this month plus 5.00 accumulated gives 11.00, at least DarfMinimo,
            // so the whole 11.00 is paid and the accumulation resets to zero.
            var devido = ap.ImpostoDoMes + acumulado;
            if (devido >= DarfMinimo)
            {
                ap.ValorDarf = devido;
                acumulado = 0;
            }
            else
            {
                ap.ValorDarf = 0;
                acumulado = devido;
            }
            ap.AcumuladoParaProximoMes = acumulado;
            // A due date is set even when ValorDarf is zero.
            ap.VencimentoDarf = Calendario.VencimentoDarf(ap.Ano, ap.Mes, config.FeriadosMunicipais);
            meses.Add(ap);
        }
        return meses;
    }

    /// <summary>
    /// The loss balance only grows on a non-positive result and only shrinks by what a positive
    /// result absorbs, so it never goes negative when it starts at zero or above.
    /// </summary>
    private static void Compensar(ColunaRv c, ref decimal prejuizo)
    {
        c.PrejuizoAnterior = prejuizo;
        var resultado = c.ResultadoLiquido;
        if (resultado > 0)
        {
            var usado = Math.Min(prejuizo, resultado);
            c.BaseCalculo = resultado - usado;
            prejuizo = prejuizo - usado;
        }
        else
        {
            c.BaseCalculo = 0m;
            prejuizo = prejuizo + -resultado;
        }
        c.PrejuizoACompensar = prejuizo;
        // Example: result 1,000.00 with 400.00 prior loss gives base 600.00, 90.00 tax at 15%, and
        // zero loss left.
        c.ImpostoDevido = R2(c.BaseCalculo * c.Aliquota);
    }

    private static void Arredondar(ColunaRv c)
    {
        c.VistaAcoes = R2(c.VistaAcoes);
        c.VistaOuro = R2(c.VistaOuro);
        c.Opcoes = R2(c.Opcoes);
        c.Termo = R2(c.Termo);
        c.Futuros = R2(c.Futuros);
    }

    /// <summary>
    /// Half-cent values round away from zero, so 0.005 becomes 0.01 and -0.005 becomes -0.01.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
