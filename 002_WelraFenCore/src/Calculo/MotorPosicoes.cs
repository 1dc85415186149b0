/*
 * Replays a portfolio day by day up to the reference date, keeping each ticker's signed quantity
 * and total cost so sales are priced at average cost. It turns trades, initial positions,
 * corporate events, option exercises and option expiries into realizations, movement rows,
 * warnings and year-end snapshots, all collected in one ResultadoMotor. Processar creates a fresh
 * instance for each run, so _pos and _r hold that run's state only. Within a day the order is
 * fixed: initial positions, events, trades, then expiring options. After the loop the monthly IRRF
 * is derived from the realizations, and BM&F results are appended last.
 */
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Calculo;

/// <summary>
/// Motor de custo médio e apuração de posições:
/// processa operações, eventos corporativos, exercícios e vencimentos em ordem cronológica,
/// mantém posição por ativo (custo total + quantidade) e gera as realizações.
/// </summary>
public sealed class MotorPosicoes
{
    /// <summary>
    /// Input data. The Select in Executar writes the normalized ticker back into each Operacao, so
    /// the caller's objects are changed too.
    /// </summary>
    private readonly DadosCarteira _d;
    /// <summary>
    /// Output being built; every realization, movement, warning and IRRF month is appended here.
    /// </summary>
    private readonly ResultadoMotor _r = new();
    /// <summary>
    /// Open position per ticker, with case-insensitive keys. P creates entries on demand and
    /// nothing removes them, so flat tickers stay in the map and Snapshot filters them out.
    /// </summary>
    private readonly Dictionary<string, Pos> _pos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Private so the engine is reached only through Processar, with one run per instance.
    /// </summary>
    private MotorPosicoes(DadosCarteira d) => _d = d;

    public static ResultadoMotor Processar(DadosCarteira d) => new MotorPosicoes(d).Executar();

    /// <summary>
    /// A registered type wins unless it is Indefinido; otherwise the code-based classification is
    /// used, and the warning in Executar fires only if that also yields Indefinido.
    /// </summary>
    private TipoAtivo Tipo(string ticker) =>
        _d.Ativos.TryGetValue(ticker, out var a) && a.Tipo != TipoAtivo.Indefinido ? a.Tipo : Tickers.ClassificarPeloCodigo(ticker);

    /// <summary>
    /// Get-or-create. Mov calls it too, so logging a movement for a ticker is enough to create its
    /// entry.
    /// </summary>
    private Pos P(string ticker)
    {
        if (!_pos.TryGetValue(ticker, out var p)) _pos[ticker] = p = new Pos();
        return p;
    }

    private void Avisar(DateTime? data, string ticker, string msg, bool grave = false) =>
        _r.Avisos.Add(new Aviso { Data = data, Ticker = ticker, Mensagem = msg, Grave = grave });

    private ResultadoMotor Executar()
    {
        // Only the date part counts, so operations at any time on the reference day are included.
        var ref_ = _d.DataReferencia.Date;
        // Sort key: timestamp, then note id with operations lacking a note placed last, then
        // sequence, then id. This fixes a stable order that the per-day lists inherit.
        var ops = _d.Operacoes
            .Where(o => o.Data.Date <= ref_)
            .Select(o => { o.Ticker = Tickers.Normalizar(o.Ticker); return o; })
            .OrderBy(o => o.Data).ThenBy(o => o.NotaId ?? long.MaxValue).ThenBy(o => o.Sequencia).ThenBy(o => o.Id)
            .ToList();

        // One warning per distinct ticker, not per operation.
        foreach (var t in ops.Select(o => o.Ticker).Distinct())
            if (Tipo(t) == TipoAtivo.Indefinido)
                Avisar(null, t, "Tipo do ativo não definido (FII, ETF ou Unit?). Classifique em Ativos — até lá é tratado como ação.", true);

        // pontos de avaliação (dias com algo relevante)
        var dias = new SortedSet<DateTime>();
        // The day set drives the main loop in ascending order; dates with nothing relevant are
        // never visited.
        foreach (var o in ops) dias.Add(o.Data.Date);
        foreach (var e in _d.Eventos) if (e.Data.Date <= ref_) dias.Add(e.Data.Date);
        foreach (var p in _d.PosicoesIniciais) if (p.Data.Date <= ref_) dias.Add(p.Data.Date);

        // Expiries are computed once before the loop. Dates after the reference are not added, so
        // those options stay open.
        var vencOpcoes = VencimentosOpcoes(ops);
        foreach (var d in vencOpcoes.Keys) if (d <= ref_) dias.Add(d);

        // Because ops is already sorted, each day's list keeps that sort order.
        var porDia = ops.GroupBy(o => o.Data.Date).ToDictionary(g => g.Key, g => g.ToList());

        int? anoAnterior = null;
        foreach (var dia in dias)
        {
            // snapshots de fim de ano
            if (anoAnterior is { } ant && dia.Year > ant)
                for (int a = ant; a < dia.Year; a++) _r.PosicoesFimAno[a] = Snapshot();
            // The snapshot is taken before anything on the new year's first day is applied, so it
            // reflects the previous year-end. If the last day was in 2021 and the next is in 2024,
            // years 2021, 2022 and 2023 all receive that same snapshot.
            anoAnterior = dia.Year;

            // posições iniciais do dia
            foreach (var pi in _d.PosicoesIniciais.Where(p => p.Data.Date == dia))
                AplicarPosicaoInicial(pi);

            // eventos corporativos do dia
            foreach (var ev in _d.Eventos.Where(e => e.Data.Date == dia).OrderBy(e => e.Id))
                AplicarEvento(ev);

            // operações do dia
            if (porDia.TryGetValue(dia, out var doDia))
                ProcessarDia(dia, doDia);

            // opções vencidas no dia
            if (vencOpcoes.TryGetValue(dia, out var opcoes))
                foreach (var t in opcoes)
                    BaixarOpcaoVencida(dia, t);
        }

        // Fills the years from the last processed year up to the year before the reference; for
        // example, last day in 2022 and reference in 2024 fills 2022 and 2023. With no days at
        // all, no year-end snapshot exists.
        if (anoAnterior is { } last)
            for (int a = last; a < ref_.Year; a++) _r.PosicoesFimAno[a] = Snapshot();
        _r.PosicaoAtual = Snapshot();

        // Runs before EmitirBmf, so BM&F realizations, including day-trade ones, are left out of
        // the day-trade IRRF estimate. Their withholding comes only from the values informed in
        // ResultadoBmf.
        CalcularIrrf(ops);
        EmitirBmf();
        return _r;
    }

    /// <summary>Resultados BM&amp;F (contratos de mercadorias/índices): valor já apurado
    /// pela B3. Sem preço de custo: ganho entra como alienação, perda como custo.</summary>
    private void EmitirBmf()
    {
        // Only results up to the reference date are used, processed in date order.
        foreach (var b in _d.ResultadosBmf.Where(b => b.Data.Date <= _d.DataReferencia.Date).OrderBy(b => b.Data))
        {
            var merc = string.IsNullOrWhiteSpace(b.Mercadoria) ? "BM&F" : b.Mercadoria;
            // Common and day-trade results become separate realizations; a zero result produces
            // none.
            if (b.ResultadoComum != 0) _r.Realizacoes.Add(RealBmf(b, merc, Modalidade.Comum, b.ResultadoComum));
            if (b.ResultadoDayTrade != 0) _r.Realizacoes.Add(RealBmf(b, merc, Modalidade.DayTrade, b.ResultadoDayTrade));
            if (b.IrrfComum != 0 || b.IrrfDayTrade != 0)
            {
                // Bucket by (year, month) of the result date, created on first use. Day-trade
                // withholding is added to DayTradeComum, never to the FII fields.
                var k = (b.Data.Year, b.Data.Month);
                if (!_r.Irrf.TryGetValue(k, out var im)) _r.Irrf[k] = im = new IrrfMes();
                im.OperacoesComum += b.IrrfComum;
                im.DayTradeComum += b.IrrfDayTrade;
            }
        }
    }

    /// <summary>
    /// With no cost basis, a gain is stored as sale value with zero cost and a loss as cost with
    /// zero sale value. For example, -150 gives CustoAquisicao 150 and ValorAlienacao 0. Quantity
    /// is 0.
    /// </summary>
    private static Realizacao RealBmf(ResultadoBmf b, string merc, Modalidade mod, decimal res) => new()
    {
        Data = b.Data, Ticker = merc, Corretora = b.Corretora ?? "BM&F", Tipo = TipoAtivo.Futuro, Modalidade = mod,
        Origem = mod == Modalidade.DayTrade ? OrigemResultado.DayTrade : OrigemResultado.Venda,
        Mercado = Mercado.FuturoBmf, Quantidade = 0,
        ValorAlienacao = res > 0 ? res : 0, ValorLiquidoVenda = res > 0 ? res : 0,
        CustoAquisicao = res < 0 ? -res : 0
    };

    /// <summary>
    /// Lists nonzero positions sorted by ticker, with cost rounded to cents; the rounding affects
    /// the snapshot only, not the running Custo.
    /// </summary>
    private List<PosicaoFinal> Snapshot() =>
        _pos.Where(kv => kv.Value.Quantity != 0).Select(kv => new PosicaoFinal(kv.Key, Tipo(kv.Key), kv.Value.Quantity, Math.Round(kv.Value.Custo, 2))).OrderBy(p => p.Ticker).ToList();

    /// <summary>Agrupa opções por data de vencimento (do cadastro de ativos ou estimada).</summary>
    private Dictionary<DateTime, List<string>> VencimentosOpcoes(List<Operacao> ops)
    {
        // Maps each expiry date to the option tickers expiring that day.
        var map = new Dictionary<DateTime, List<string>>();
        // Candidates are option-typed tickers from operations and initial positions, deduplicated
        // without regard to case.
        foreach (var t in ops.Where(o => Tipo(o.Ticker) == TipoAtivo.Opcao).Select(o => o.Ticker)
                             .Concat(_d.PosicoesIniciais.Where(p => Tipo(p.Ticker) == TipoAtivo.Opcao).Select(p => p.Ticker)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A registered Vencimento is used as is; estimation happens only when none is set.
            var venc = _d.Ativos.TryGetValue(t, out var a) ? a.Vencimento : null;
            if (venc is null)
            {
                // Sem vencimento cadastrado: estima pelo código e pela primeira negociação.
                // Sem isso uma opção que virou pó ficava para sempre na posição.
                var inicio = ops.Where(o => o.Ticker == t).Select(o => o.Data)
                                .DefaultIfEmpty(_d.PosicoesIniciais.Where(p => p.Ticker == t).Select(p => p.Data)
                                                  .DefaultIfEmpty(DateTime.Today).Min())
                                .Min();
                // The start date is the earliest operation date, else the earliest
                // initial-position date, else today. If no estimate results, the option is not
                // added and never expires automatically.
                venc = Tickers.EstimarVencimento(t, inicio);
                if (venc.HasValue) Avisar(null, t, $"Vencimento estimado em {venc:dd/MM/yyyy} (3ª sexta-feira). Confira em Ativos.");
            }
            if (venc is { } v)
            {
                // Keyed by date only, so the time of day is ignored.
                if (!map.TryGetValue(v.Date, out var l)) map[v.Date] = l = new List<string>();
                l.Add(t);
            }
        }
        return map;
    }

    // ---------- posição inicial ----------

    private void AplicarPosicaoInicial(PosicaoInicial pi)
    {
        var t = Tickers.Normalizar(pi.Ticker);
        var p = P(t);
        // Opposite sign only triggers a warning; the quantities are still added together.
        if (p.Quantity != 0 && Math.Sign(p.Quantity) != Math.Sign(pi.Quantidade))
            Avisar(pi.Data, t, "Posição inicial em sentido oposto à posição existente — verifique.", grave: true);
        // Quantity is added with its sign and cost as an absolute value. A short initial position
        // therefore keeps a positive Custo, matching the Pos convention for shorts.
        p.Quantity += pi.Quantidade;
        p.Custo += Math.Abs(pi.CustoTotal);
        // The logged unit price is CustoTotal/|Quantidade|, or 0 for a zero quantity.
        Mov(pi.Data, t, "Posição inicial", pi.Quantidade, pi.Quantidade == 0 ? 0 : pi.CustoTotal / Math.Abs(pi.Quantidade), 0, null);
    }

    // ---------- eventos corporativos (custo preservado para novas quantidades/códigos) ----------

    private void AplicarEvento(EventoCorporativo e)
    {
        var t = Tickers.Normalizar(e.Ticker);
        var p = P(t);
        // Every event type, including a Bonificacao aimed at another ticker, is skipped when the
        // source position is flat.
        if (p.Quantity == 0)
        {
            Avisar(e.Data, t, $"{e.Tipo}: sem posição na data — evento ignorado.");
            return;
        }
        // Event types not listed here change nothing.
        switch (e.Tipo)
        {
            case TipoEvento.Desdobramento:
            case TipoEvento.Grupamento:
            {
                // Splits and reverse splits keep Custo and change only the quantity, so the
                // average moves inversely. For example, 100 shares costing 1000 with fator 2
                // become 200 at an average of 5. An explicit QuantidadeAjuste is added instead, so
                // 100 with -90 becomes 10.
                var antes = p.Quantity;
                decimal depois;
                if (e.QuantidadeAjuste is { } aj) depois = antes + aj;
                else depois = antes * e.Fator;
                decimal extra;
                string desc;
                if (e.QuantidadeAjuste is { } aj2)
                {
                    extra = aj2;
                    // The format prints an explicit sign, such as +90 or -90.
                    desc = $"{e.Tipo} {extra:+0.######;-0.######}";
                }
                else
                {
                    desc = $"{e.Tipo} fator {e.Fator:0.######}";
                }
                p.Quantity = depois;
                // Fractions are kept in the position and only warned about; they stay until a sale
                // is entered.
                var resto = Math.Truncate(p.Quantity);
                if (resto != p.Quantity)
                    Avisar(e.Data, t, $"{e.Tipo} gerou fração de {p.Quantity - resto:0.######}. Quando a empresa pagar a fração, lance como venda (leilão de frações).");
                // The movement quantity is the change; the price and costs are zero because value
                // is untouched.
                Mov(e.Data, t, desc, p.Quantity - antes, 0, 0);
                break;
            }

            case TipoEvento.Bonificacao:
            {
                // quantidade recebida: ajuste explícito ou qtd * fator; custo = valor unitário informado
                var destino = string.IsNullOrWhiteSpace(e.TickerDestino) ? t : Tickers.Normalizar(e.TickerDestino);
                // For example, 200 units with fator 0.1 receive 20 units.
                var recebidas = e.QuantidadeAjuste ?? p.Quantity * e.Fator;
                var dpos = P(destino);
                dpos.Quantity += recebidas;
                // Cost added is received units times the unit value, rounded to cents: 20 × 12.345
                // = 246.90.
                dpos.Custo += Math.Round(recebidas * e.ValorUnitario, 2, MidpointRounding.AwayFromZero);
                if (Math.Truncate(recebidas) != recebidas)
                    Avisar(e.Data, destino, $"Bonificação gerou fração de {recebidas - Math.Truncate(recebidas):0.######}. Lance a venda da fração quando paga.");
                var desc = e.QuantidadeAjuste is { } rec ? $"Bonificação {rec:0.######} cota(s) a {e.ValorUnitario:C6}" : $"Bonificação {e.Fator:P2} a {e.ValorUnitario:C6}";
                Mov(e.Data, destino, desc, recebidas, e.ValorUnitario, 0);
                break;
            }

            case TipoEvento.TrocaCodigo:
            case TipoEvento.Conversao:
            {
                if (string.IsNullOrWhiteSpace(e.TickerDestino)) { Avisar(e.Data, t, "Evento sem ticker de destino.", true); break; }
                var dest = Tickers.Normalizar(e.TickerDestino);
                // TrocaCodigo keeps the quantity, while Conversao multiplies it by Fator. In both
                // cases the whole cost moves to the destination: 100 units costing 1500 with fator
                // 0.5 become +50 units and +1500 cost there.
                var fator = e.Tipo == TipoEvento.TrocaCodigo ? 1m : e.Fator;
                var novaQtd = p.Quantity * fator;
                var dpos = P(dest);
                // Opposite-sign destinations are warned about, but the transfer still happens.
                if (dpos.Quantity != 0 && Math.Sign(dpos.Quantity) != Math.Sign(p.Quantity))
                    Avisar(e.Data, dest, "Destino com posição em sentido oposto — verifique.", true);
                dpos.Quantity += novaQtd;
                dpos.Custo += p.Custo;        // transferência de custo
                var qtdOrigem = p.Quantity;
                // The source quantity is captured before zeroing, so the outgoing movement can log
                // it.
                p.Quantity = 0; p.Custo = 0;
                Mov(e.Data, t, $"{e.Tipo} → {dest}", -qtdOrigem, 0, 0);
                Mov(e.Data, dest, $"{e.Tipo} ← {t}", novaQtd, 0, 0);
                break;
            }

            case TipoEvento.Amortizacao:
            {
                // reduz o custo (não há realização)
                var valorTotal = Math.Round(p.Quantity * e.ValorUnitario, 2, MidpointRounding.AwayFromZero);
                if (valorTotal > p.Custo)
                    Avisar(e.Data, t, $"Amortização ({valorTotal:C}) maior que o custo ({p.Custo:C}); custo zerado. Excedente deve ser analisado.", grave: true);
                p.Custo = Math.Max(0, p.Custo - valorTotal);
                Mov(e.Data, t, $"Amortização {e.ValorUnitario:C6}/cota", 0, e.ValorUnitario, 0);
                break;
            }
        }
    }

    // ---------- operações do dia ----------

    private void ProcessarDia(DateTime dia, List<Operacao> ops)
    {
        // Same-day buys and sells of one ticker at one broker (trimmed, upper-cased) are first
        // matched as day trade. Exercises are then handled, buys before sells. Finally the
        // unmatched leftovers from every group go through Comprar, then Vender, as common trades.
        var pernasFechadas = new List<Perna>();
        var exercicios = new List<Operacao>();
        foreach (var g in ops.GroupBy(o => (o.Corretora.Trim().ToUpperInvariant(), o.Ticker)))
        {
            var visto = new List<Operacao>();
            foreach (var o in g)
            {
                // Non-positive quantities are dropped before any leg is built, so NovaPerna never
                // divides by zero. Exercises are dropped too.
                if (o.Quantidade <= 0) { Avisar(dia, o.Ticker, "Operação com quantidade zero/negativa ignorada.", true); continue; }
                if (o.EhExercicio) exercicios.Add(o); else visto.Add(o);
            }
            var compras = visto.Where(o => o.Lado == Lado.Compra).Select(NovaPerna).ToList();
            var vendas = visto.Where(o => o.Lado == Lado.Venda).Select(NovaPerna).ToList();

            // DAY-TRADE: casa intradiário (FIFO por perna), preenche o quanto couber em cada lado
            decimal dq = 0, dbruto = 0, dliq = 0, dcusto = 0;
            int i = 0, j = 0;
            // Two-pointer FIFO matching. Buys of 100 and 50 against a sell of 120 match 100, then
            // 20, leaving a buy leg of 30. Proceeds use the sell's gross and net unit prices, and
            // cost uses the buy's unit price with fees.
            while (i < compras.Count && j < vendas.Count)
            {
                var c = compras[i]; var v = vendas[j];
                var dq1 = Math.Min(c.Quantity, v.Quantity);
                dq += dq1; dbruto += dq1 * v.UnitBruto; dliq += dq1 * v.Unit; dcusto += dq1 * c.Unit;
                c.Quantity -= dq1; v.Quantity -= dq1;
                if (c.Quantity == 0) i++;
                if (v.Quantity == 0) j++;
            }
            if (dq > 0)
            {
                var tipo = Tipo(g.Key.Ticker);
                var mercado = MercadoDoGrupo(g);
                // FII types get Modalidade Fii, others DayTrade. The broker name comes from the
                // group's first operation, and the market from MercadoDoGrupo.
                var real = new Realizacao
                {
                    Data = dia, Ticker = g.Key.Ticker, Corretora = g.First().Corretora, Tipo = tipo,
                    Modalidade = TipoAtivoExt.EhFundoImobiliario(tipo) ? Modalidade.Fii : Modalidade.DayTrade,
                    Origem = OrigemResultado.DayTrade, Quantidade = dq, Mercado = mercado,
                    ValorAlienacao = R2(dbruto), ValorLiquidoVenda = R2(dliq), CustoAquisicao = R2(dcusto)
                };
                Registrar(real);
                // The matched volume never touches Pos. The movement shows dq at the average gross
                // sale price, and the after-quantity is unchanged.
                Mov(dia, g.Key.Ticker, $"Day trade ({g.First().Corretora})", dq, dbruto / dq, 0, real.Ganho);
            }
            // Only partly or fully unmatched legs continue, carrying their remaining quantity.
            pernasFechadas.AddRange(compras.Where(p => p.Quantity > 0));
            pernasFechadas.AddRange(vendas.Where(p => p.Quantity > 0));
        }

        // exercícios ligados à mercadoria ANTES das operações comuns do dia
        foreach (var o in exercicios.OrderBy(o => o.Lado == Lado.Venda).ThenBy(o => o.Sequencia))
            ProcessarExercicio(dia, o);

        // COMUM
        // pernas que sobraram do day trade; compras cobrindo posição a descoberto viram realização
        foreach (var pc in pernasFechadas.Where(p => p.Operation.Lado == Lado.Compra).OrderBy(p => p.Operation.Sequencia))
            Comprar(dia, pc.Operation.Ticker, pc.Operation.Corretora, pc.Quantity, pc.Quantity * pc.Unit, pc.Quantity * pc.UnitBruto, "Compra", MercadoNorm(pc.Operation.Mercado));
        // Every buy leg of the day has already run, so a same-day buy can give these sells a long
        // position. Sells are ordered by Sequencia across all brokers.
        foreach (var pv in pernasFechadas.Where(p => p.Operation.Lado == Lado.Venda).OrderBy(p => p.Operation.Sequencia))
            Vender(dia, pv.Operation.Ticker, pv.Operation.Corretora, pv.Quantity, pv.Quantity * pv.Unit, pv.Quantity * pv.UnitBruto, porExercicio: false, "Venda", MercadoNorm(pv.Operation.Mercado));
    }

    /// <summary>
    /// Any market other than FuturoBmf and Termo, such as an exercise market, is recorded as Vista.
    /// </summary>
    private static Mercado MercadoNorm(Mercado m) =>
        m == Mercado.FuturoBmf ? Mercado.FuturoBmf : m == Mercado.Termo ? Mercado.Termo : Mercado.Vista;

    /// <summary>
    /// Precedence is Termo, then FuturoBmf, then Vista, so one termo trade marks the whole group.
    /// </summary>
    private static Mercado MercadoDoGrupo(IEnumerable<Operacao> g) =>
        g.Any(o => o.Mercado == Mercado.Termo) ? Mercado.Termo :
        g.Any(o => o.Mercado == Mercado.FuturoBmf) ? Mercado.FuturoBmf : Mercado.Vista;

    private sealed class Pos
    {
        public decimal Quantity;     // >0 comprado, <0 vendido (a descoberto = lançamento de opção)
        public decimal Custo;        // custo das compras ou, se vendido, valor líquido recebido
        /// <summary>
        /// Uses |Quantity|, so a short position's average is the net premium received per unit.
        /// </summary>
        public decimal AveragePrice => Quantity == 0 ? 0 : Custo / Math.Abs(Quantity);
    }

    /// <summary>
    /// One side of a trade during matching; Quantity is consumed by the day-trade loop.
    /// </summary>
    private sealed class Perna
    {
        public Operacao Operation = null!;
        public decimal Quantity;
        public decimal Unit;       // compra = preço mais custos/Q; venda = preço menos custos/Q
        public decimal UnitBruto;  // preço sem custos
    }

    /// <summary>
    /// Fees are spread evenly per unit. A buy of 100 at 10 with 5 in fees gives Unit 10.05; the
    /// same sell gives 9.95.
    /// </summary>
    private static Perna NovaPerna(Operacao o)
    {
        var cu = o.CustosEfetivos / o.Quantidade;
        return new Perna { Operation = o, Quantity = o.Quantidade, UnitBruto = o.Preco, Unit = o.Lado == Lado.Compra ? o.Preco + cu : o.Preco - cu };
    }

    /// <summary>
    /// When short, the buy first covers up to the short quantity. The short's received amount (pro
    /// rata) becomes the sale value, and the price paid (pro rata) becomes the cost. For example,
    /// short -100 with Custo 500 and a buy of 150 totalling 900 gives qc 100, custoV 500, custoC
    /// 600; the remaining 50 open a long position costing 300.
    /// </summary>
    private void Comprar(DateTime dia, string t, string corretora, decimal q, decimal custoTotal, decimal bruto, string desc, Mercado mercado = Mercado.Vista)
    {
        var p = P(t);
        if (p.Quantity < 0)
        {
            // cobre posição vendida (a descoberto): realização; a quantidade em excesso entra na posição
            var qc = Math.Min(q, -p.Quantity);
            var custoV = p.Custo * qc / -p.Quantity;
            var custoC = custoTotal * qc / q;
            var tipoV = Tipo(t);
            var real = new Realizacao
            {
                Data = dia, Ticker = t, Corretora = corretora, Tipo = tipoV,
                Modalidade = TipoAtivoExt.EhFundoImobiliario(tipoV) ? Modalidade.Fii : Modalidade.Comum,
                Origem = OrigemResultado.Cobertura, Quantidade = qc, Mercado = mercado,
                IsentaPme = TipoAtivoExt.EhAcaoParaIsencao(tipoV) && _d.Config.EhAcaoPmeIsenta(t, dia),
                ValorAlienacao = R2(custoV), ValorLiquidoVenda = R2(custoV), CustoAquisicao = R2(custoC)
            };
            Registrar(real);
            p.Quantity += qc;
            p.Custo -= custoV;
            // A flat position has its cost reset, so rounding residue cannot carry over.
            if (p.Quantity == 0) p.Custo = 0;
            var brutoC = bruto * qc / q;
            // The costs column is the fee part of the covered quantity: cost with fees minus
            // gross.
            Mov(dia, t, desc + " (cobertura)", qc, bruto / q, custoC - brutoC, real.Ganho);
            q -= qc; custoTotal -= custoC; bruto -= brutoC;
            if (q == 0) return;
        }
        // The remainder opens or extends the long position at full cost with fees.
        p.Quantity += q;
        p.Custo += custoTotal;
        Mov(dia, t, desc, q, bruto / q, custoTotal - bruto);
    }

    private void Vender(DateTime dia, string t, string corretora, decimal q, decimal liquido, decimal bruto, bool porExercicio, string desc, Mercado mercado = Mercado.Vista)
    {
        var p = P(t);
        var tipo = Tipo(t);
        // acumula vendas à vista de ações no mês para apuração da isenção, exceto vendas por exercício.
        // Ações PME isentas também não somam.
        var pme = TipoAtivoExt.EhAcaoParaIsencao(tipo) && _d.Config.EhAcaoPmeIsenta(t, dia);
        // Only spot, non-exercise, non-PME stock sales count toward the monthly total. The whole
        // order's rounded gross is counted, even when part of it becomes a short sale.
        if (TipoAtivoExt.EhAcaoParaIsencao(tipo) && !porExercicio && mercado == Mercado.Vista && !pme)
        {
            var key = (dia.Year, dia.Month);
            _r.VendasAcoesMes[key] = _r.VendasAcoesMes.GetValueOrDefault(key) + R2(bruto);
        }
        if (p.Quantity > 0)
        {
            // Sells at average cost. For example, long 200 costing 2000 and selling 50 for a net
            // 600 gives a cost basis of 500 and a net of 600.
            var qf = Math.Min(q, p.Quantity);
            var compraRatio = p.Custo * qf / p.Quantity;     // base de custo da parcela
            var liqRatio = liquido * qf / q;                 // valor líquido proporcional
            var real = new Realizacao
            {
                Data = dia, Ticker = t, Corretora = corretora, Tipo = tipo,
                Modalidade = TipoAtivoExt.EhFundoImobiliario(tipo) ? Modalidade.Fii : Modalidade.Comum,
                Origem = OrigemResultado.Venda, Quantidade = qf, Mercado = mercado,
                IsentaPme = pme,
                ValorAlienacao = R2(bruto * qf / q), ValorLiquidoVenda = R2(liqRatio), CustoAquisicao = R2(compraRatio),
                VendaPorExercicio = porExercicio
            };
            Registrar(real);
            p.Quantity -= qf;
            p.Custo -= compraRatio;
            // A flat position has its cost reset, so rounding residue cannot carry over.
            if (p.Quantity == 0) p.Custo = 0;
            Mov(dia, t, desc, -qf, bruto / q, bruto * qf / q - liqRatio, real.Ganho);
            var resto = q - qf;
            if (resto == 0) return;
            // The remaining net and gross are reduced pro rata before q is reassigned, since both
            // reductions use the old q.
            liquido -= liqRatio; bruto -= bruto * qf / q; q = resto;
        }
        // venda a descoberto: entra negativa na posição; fora de opções, alerta.
        if (tipo != TipoAtivo.Opcao)
            Avisar(dia, t, $"Venda de {q:0.##} sem posição comprada — tratada como venda a descoberto. Se você já tinha o ativo, informe a carteira inicial.", grave: true);
        p.Quantity -= q;
        // The short's Custo accumulates net received, which Comprar later uses as the sale value
        // on cover.
        p.Custo += liquido;   // valor recebido fica como custo da posição vendida
        Mov(dia, t, tipo == TipoAtivo.Opcao ? "Lançamento" : desc + " (a descoberto)", -q, bruto / q, bruto - liquido);
    }

    /// <summary>Exercício de opção: a negociação da mercadoria liga-se à opção de mesmo tipo
    /// (compra-titular↔call, venda-titular↔put) na posição vigente. O prêmio é incorporado
    /// ao preço de exercício (no custo, se compro o ativo; no valor da venda, se vendo).
    /// A opção exercida pode vir da própria operação; sem ela, apuramos pela
    /// correspondência e avisamos quando não der para afirmar com certeza.</summary>
    private void ProcessarExercicio(DateTime dia, Operacao o)
    {
        var valor = o.Valor;
        // a opção exercida: informada na operação; ou inferida pela correspondência
        var inferida = string.IsNullOrWhiteSpace(o.OpcaoExercida);
        // The option is either the one named on the operation (normalized) or inferred; null means
        // none was found.
        var alvo = inferida ? AcharOpcaoExercida(dia, o) : Tickers.NormalizarOpcao(o.OpcaoExercida);
        var call = o.Mercado == Mercado.ExercicioOpcaoCompra;
        // The holder is the call buyer or the put seller; anyone else is the writer.
        var titular = (call && o.Lado == Lado.Compra) || (!call && o.Lado == Lado.Venda);

        decimal premio = 0;
        if (alvo is not null)
        {
            var po = P(alvo);
            // A holder needs a long option position and a writer a short one.
            var temPosicao = titular ? po.Quantity > 0 : po.Quantity < 0;
            if (!temPosicao)
            {
                Avisar(dia, alvo, $"Exercício de {o.Quantidade:0} {o.Ticker}: não há posição {(titular ? "comprada" : "lançada")} na opção {alvo}. Prêmio ignorado.", grave: true);
            }
            else
            {
                // The quantity is capped at the option position. The premium is average price ×
                // quantity: holding 100 options at an average of 0.50, an exercise of 100 takes 50
                // of premium and closes the option.
                var qOpc = Math.Min(o.Quantidade, Math.Abs(po.Quantity));
                if (qOpc < o.Quantidade)
                    Avisar(dia, alvo, $"Exercício de {o.Quantidade:0} maior que a posição na opção ({Math.Abs(po.Quantity):0}).", grave: true);
                premio = po.AveragePrice * qOpc;
                po.Custo -= premio;
                // A holder's quantity goes down and a writer's goes up, both toward zero.
                po.Quantity += titular ? -qOpc : qOpc;
                if (po.Quantity == 0) po.Custo = 0;
                Mov(dia, alvo, $"Exercida ({o.Ticker})", titular ? -qOpc : qOpc, 0, 0);
            }
        }
        else
        {
            Avisar(dia, o.Ticker, "Exercício sem opção identificada — prêmio não incluído no custo. Informe a opção exercida na operação.", grave: true);
        }

        // negociação da mercadoria pelo preço de exercício (titular: prêmio pago soma ao custo ou reduz a venda;
        // lançador: prêmio recebido reduz o custo ou soma à venda)
        if (o.Lado == Lado.Compra)
        {
            // A holder adds the premium paid and a writer subtracts the premium received. For
            // example, a put writer assigned 100 at 20 with 5 in fees and 60 of premium gets cost
            // 2000 + 5 - 60 = 1945.
            var custoEntrada = valor + o.Custos + (titular ? premio : -premio);
            Comprar(dia, o.Ticker, o.Corretora, o.Quantidade, custoEntrada, valor, "Exercício " + (call ? "call" : "put") + " " + alvo);
        }
        else
        {
            // porExercicio keeps this sale out of the monthly exemption total; the premium raises
            // or lowers the net proceeds by role.
            var liquido = valor - o.Custos + (titular ? -premio : premio);
            Vender(dia, o.Ticker, o.Corretora, o.Quantidade, liquido, valor, porExercicio: true, "Exercício " + (call ? "call" : "put") + " " + alvo);
        }
    }

    /// <summary>Acha a opção de mesmo tipo (call↔compra-titular) e mesmo ativo subjacente,
    /// com exercício no mesmo dia e preço de exercício = preço unitário do exercício, entre as
    /// posições abertas. Exatamente 1 candidata → a opção; ambígua → null com aviso; nenhuma → null.</summary>
    private string? AcharOpcaoExercida(DateTime dia, Operacao o)
    {
        var tipoOpc = o.Mercado == Mercado.ExercicioOpcaoCompra ? TipoOpcao.Compra : TipoOpcao.Venda;
        var titular = (tipoOpc == TipoOpcao.Compra && o.Lado == Lado.Compra) || (tipoOpc == TipoOpcao.Venda && o.Lado == Lado.Venda);
        // Root is the first four characters of the underlying ticker, or the whole ticker if it is
        // shorter.
        var raiz = o.Ticker.Length >= 4 ? o.Ticker[..4] : o.Ticker;
        // Candidates are open positions on the side matching the role whose ticker is an option of
        // the same type.
        var candidatos = _pos
            .Where(kv => kv.Value.Quantity != 0 && (titular ? kv.Value.Quantity > 0 : kv.Value.Quantity < 0)
                         && Tickers.EhOpcao(kv.Key) && Tickers.TipoDaOpcao(kv.Key) == tipoOpc)
            .Select(kv => kv.Key)
            .Where(k =>
            {
                // com cadastro: ativo objeto, strike e vencimento informados precisam bater
                if (_d.Ativos.TryGetValue(k, out var ativo))
                {
                    if (ativo.AtivoObjeto is not null && !ativo.AtivoObjeto.Equals(o.Ticker, StringComparison.OrdinalIgnoreCase)) return false;
                    // The strike must equal the trade price exactly; a registered expiry must be
                    // this day.
                    if (ativo.Strike is { } strike && strike != o.Preco) return false;
                    if (ativo.Vencimento is { } venc && venc.Date != dia) return false;
                    // ativo objeto confirmado — raiz do nome é ignorada
                    if (ativo.AtivoObjeto is not null) return true;
                }
                // sem ativo objeto cadastrado: basta a mesma raiz de 4 letras do código
                return Tickers.RaizOpcao(k) == raiz;
            })
            .ToList();
        // With no candidate, null returns without a warning here; ProcessarExercicio then warns.
        if (candidatos.Count == 1) return candidatos[0];
        if (candidatos.Count > 1)
            Avisar(dia, o.Ticker, "Exercício ambíguo: opções candidatas " + string.Join(", ", candidatos) + ". Informe a opção exercida na operação.", grave: true);
        return null;
    }

    /// <summary>
    /// A long option loses its whole cost; a short keeps the received amount as sale value. The
    /// realization has no broker set.
    /// </summary>
    private void BaixarOpcaoVencida(DateTime dia, string t)
    {
        var p = P(t);
        // Options already closed by trading or exercise produce nothing.
        if (p.Quantity == 0) return;
        var comprada = p.Quantity > 0;
        var real = new Realizacao
        {
            Data = dia, Ticker = t, Tipo = TipoAtivo.Opcao, Modalidade = Modalidade.Comum,
            Origem = OrigemResultado.OpcaoVencida, Quantidade = Math.Abs(p.Quantity),
            ValorAlienacao = comprada ? 0 : R2(p.Custo),
            ValorLiquidoVenda = comprada ? 0 : R2(p.Custo),
            CustoAquisicao = comprada ? R2(p.Custo) : 0
        };
        Registrar(real);
        var qtd = p.Quantity;
        p.Quantity = 0; p.Custo = 0;
        Mov(dia, t, comprada ? "Vencimento (virou pó) — perda do prêmio" : "Vencimento (virou pó) — prêmio é ganho", -qtd, 0, 0, real.Ganho);
    }

    private void Registrar(Realizacao r) => _r.Realizacoes.Add(r);

    /// <summary>
    /// QtdApos and PrecoMedioApos read the position at call time, so callers update Pos before
    /// logging. The price is rounded to 6 places and the costs to cents.
    /// </summary>
    private void Mov(DateTime d, string t, string desc, decimal q, decimal preco, decimal custos, decimal? res = null)
    {
        var p = P(t);
        _r.Movimentos.Add(new Movimento
        {
            Data = d, Ticker = t, Descricao = desc, Quantidade = q, Preco = Math.Round(preco, 6),
            Custos = R2(custos), QtdApos = p.Quantity, PrecoMedioApos = Math.Round(p.AveragePrice, 6),
            Resultado = res is null ? null : R2(res.Value)
        });
    }

    /// <summary>
    /// Away-from-zero rounding: 0.125 becomes 0.13, where banker's rounding would give 0.12.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    // ---------- IRRF: 0,005% sobre alienações comuns; 1% sobre o ganho de day trade ----------
    // IRRF informado em nota prevalece; sem ele o valor é estimado.
    private void CalcularIrrf(List<Operacao> ops)
    {
        // ToDictionary throws ArgumentException if two notes share an Id.
        var notasPorId = _d.Notas.ToDictionary(n => n.Id);
        // operações de nota: o IRRF informado é repartido entre FII e comum pelo valor das vendas
        var notasComValor = new HashSet<long>();
        // For example, IRRF 1.00 on a note with 4000 in sales, 3000 of them FII, gives 0.75 FII
        // and 0.25 common.
        foreach (var n in _d.Notas.Where(n => n.IrrfOperacoes > 0 && n.DataPregao.Date <= _d.DataReferencia.Date))
        {
            notasComValor.Add(n.Id);
            var vendasTicker = n.Operacoes.Where(o => o.Lado == Lado.Venda).ToList();
            decimal baseFii = vendasTicker.Where(o => TipoAtivoExt.EhFundoImobiliario(Tipo(Tickers.Normalizar(o.Ticker)))).Sum(o => o.Valor);
            var totalVendas = vendasTicker.Sum(o => o.Valor);
            // A note with no sales puts all its IRRF into common.
            var irrfFii = totalVendas == 0 ? 0 : R2(n.IrrfOperacoes.Value * baseFii / totalVendas);
            var m = GetOrCreateIrrfMonth(n.DataPregao);
            m.OperacoesFii += irrfFii;
            m.OperacoesComum += n.IrrfOperacoes.Value - irrfFii;
        }
        // vendas sem nota com IRRF informado: estimativa de 0,005% por mês e corretora
        var porBase = new Dictionary<(int Ano, int Mes, string Corretora), (decimal Comum, decimal Fii)>();
        // a parte day trade de uma venda fica fora da base (o day trade tem o seu IRRF de 1%)
        var dayTrade = _r.Realizacoes.Where(r => r.Origem == OrigemResultado.DayTrade)
            .GroupBy(r => (r.Data, r.Corretora.Trim().ToUpperInvariant(), r.Ticker))
            .ToDictionary(g => g.Key, g => g.Sum(r => r.ValorAlienacao));
        // The dayTrade map holds gross day-trade sale value per date, broker and ticker. Each sale
        // draws from it, so two sales of one ticker on one day do not both deduct the same
        // day-trade volume.
        foreach (var o in ops.Where(o => o.Lado == Lado.Venda && (o.NotaId is null || !notasComValor.Contains(o.NotaId.Value))))
        {
            // Also skips sales whose note informed IRRF at all, even zero, so such notes get no
            // estimate.
            if (o.NotaId is { } notaId && notasPorId.TryGetValue(notaId, out var nota) && nota.IrrfOperacoes.HasValue) continue;
            var k = (o.Data.Year, o.Data.Month, o.Corretora.ToUpperInvariant());
            var kdt = (o.Data.Date, o.Corretora.Trim().ToUpperInvariant(), o.Ticker);
            // For example, a sale of 10000 with 4000 of day-trade volume leaves 6000, × 0.00005 =
            // 0.30.
            var dt = Math.Min(o.Valor, dayTrade.GetValueOrDefault(kdt));
            if (dt > 0) dayTrade[kdt] -= dt;
            var valor = (o.Valor - dt) * 0.00005m;
            var acc = porBase.GetValueOrDefault(k);
            porBase[k] = TipoAtivoExt.EhFundoImobiliario(Tipo(o.Ticker)) ? (acc.Comum, acc.Fii + valor) : (acc.Comum + valor, acc.Fii);
        }
        // The check is on the unrounded combined total of each month and broker. A bucket of 0.90
        // adds nothing, while one of 1.20 adds both parts, each rounded.
        foreach (var (k, v) in porBase)
            if (v.Comum + v.Fii > 1)    // abaixo de R$ 1,00 a Receita não retém
            {
                var m = GetOrCreateIrrfMonth(new DateTime(k.Ano, k.Mes, 1));
                m.OperacoesComum += R2(v.Comum);
                m.OperacoesFii += R2(v.Fii);
            }
        // day trade: IRRF da nota repartido entre FII e comum pelo ganho positivo
        var notasComDt = new HashSet<(DateTime, string)>();
        // Day-trade notes with informed IRRF split it by the positive gains of same-date,
        // same-broker day-trade realizations.
        foreach (var n in _d.Notas.Where(n => n.IrrfDayTrade > 0 && n.DataPregao.Date <= _d.DataReferencia.Date))
        {
            // Registered so the 1% estimate below skips this date and broker.
            notasComDt.Add((n.DataPregao.Date, n.Corretora.ToUpperInvariant()));
            var reals = _r.Realizacoes.Where(r => r.Origem == OrigemResultado.DayTrade && r.Data == n.DataPregao.Date && r.Corretora.Equals(n.Corretora, StringComparison.OrdinalIgnoreCase) && r.Ganho > 0).ToList();
            var clearingTotal = reals.Sum(r => r.Ganho);
            var fiiParcial = reals.Where(r => r.Modalidade == Modalidade.Fii).Sum(r => r.Ganho);
            // With no positive gain, the whole note's IRRF goes to common.
            var irrfFii = clearingTotal == 0 ? 0 : R2(n.IrrfDayTrade.Value * fiiParcial / clearingTotal);
            var m = GetOrCreateIrrfMonth(n.DataPregao);
            m.DayTradeFii += irrfFii;
            m.DayTradeComum += n.IrrfDayTrade.Value - irrfFii;
        }
        // day trade sem nota com IRRF: 1% do ganho do dia na corretora
        foreach (var dt in _r.Realizacoes.Where(r => r.Origem == OrigemResultado.DayTrade).GroupBy(r => (r.Data, Corretora: r.Corretora.ToUpperInvariant())))
        {
            // Dates and brokers covered by a note are not estimated again.
            if (notasComDt.Contains(dt.Key)) continue;
            var ganho = dt.Sum(r => r.Ganho);
            if (ganho <= 0) continue;
            // 1% of the net daily gain, split by positive gains. FII gain 300, stock gain 700 and
            // a loss of 200 give net 800 and IRRF 8.00, with 2.40 FII and 5.60 common.
            var irrf = R2(ganho * 0.01m);
            var ganhosPositivos = dt.Where(r => r.Ganho > 0).ToList();
            var clearingTotal = ganhosPositivos.Sum(r => r.Ganho);
            var fiiParcial = ganhosPositivos.Where(r => r.Modalidade == Modalidade.Fii).Sum(r => r.Ganho);
            var irrfFii = clearingTotal == 0 ? 0 : R2(irrf * fiiParcial / clearingTotal);
            var m = GetOrCreateIrrfMonth(dt.Key.Data);
            m.DayTradeFii += irrfFii;
            m.DayTradeComum += irrf - irrfFii;
        }

        // Shared by both IRRF blocks; it creates the month bucket on first use.
        IrrfMes GetOrCreateIrrfMonth(DateTime d)
        {
            var chave = (d.Year, d.Month);
            if (!_r.Irrf.TryGetValue(chave, out var im)) _r.Irrf[chave] = im = new IrrfMes();
            return im;
        }
    }
}
