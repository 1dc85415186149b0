using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace WelraFen.Core.Calculo;

/// <summary>
/// Multa e juros para pagamento em atraso:
/// MULTA = 0,33% ao dia de atraso, limitada a 20%; JUROS = taxa Selic (SELIC + 1% no mês do pagamento).
/// </summary>
public static class Acrescimos
{
    public sealed record Resultado(decimal Principal, int DiasAtraso, decimal PercentualMulta, decimal Multa, decimal PercentualJuros, decimal Juros)
    {
        public decimal Total => Principal + Multa + Juros;
    }

    /// <summary>Calcula multa (0,33%/dia até 20%) e juros Selic (meses fechados entre vencimento e mês do pagamento + 1%).</summary>
    public static Resultado Calcular(decimal principal, DateTime vencimento, DateTime pagamento, IReadOnlyDictionary<(int ano, int mes), decimal> selicMensalPercentual)
    {
        vencimento = vencimento.Date; pagamento = pagamento.Date;
        // Paying on or before the due date gives no fine or interest; time of day is ignored.
        if (pagamento <= vencimento) return new Resultado(principal, 0, 0m, 0m, 0m, 0m);

        int dias = (pagamento - vencimento).Days;
        // Fine rate is rounded to two places before the cap, e.g. 10 days gives 3.30%, and from 61
        // days on it stays at 20%.
        decimal percMulta = Math.Min(20m, Math.Round(0.33m * dias, 2));
        decimal multa = Math.Round(principal * percMulta / 100m, 2, MidpointRounding.AwayFromZero);

        // juros: soma da Selic de cada mês fechado entre o do vencimento e o do pagamento + 1% do mês do pagamento
        decimal percJuros = 0m;
        // Interest works on whole months: e.g. due 15/01, paid 10/04 sums the rates of February
        // and March, plus 1%.
        var ini = new DateTime(vencimento.Year, vencimento.Month, 1);
        var fim = new DateTime(pagamento.Year, pagamento.Month, 1);
        // Payment later in the same month as the due date adds no interest, only the fine.
        if (fim > ini)
        {
            for (var m = ini.AddMonths(1); m < fim; m = m.AddMonths(1))
            {
                // A missing month fails instead of being counted as zero, which would understate
                // the interest.
                if (!selicMensalPercentual.TryGetValue((m.Year, m.Month), out var s))
                    throw new InvalidOperationException($"Taxa Selic de {m:MM/yyyy} não disponível. Atualize as taxas (internet).");
                percJuros += s;
            }
            percJuros += 1m; // mês de pagamento
        }
        decimal juros = Math.Round(principal * percJuros / 100m, 2, MidpointRounding.AwayFromZero);
        return new Resultado(principal, dias, percMulta, multa, percJuros, juros);
    }

    /// <summary>
    /// Busca as taxas Selic mensais (%, acumulada no mês) da API BCB (série 4390) e grava em cache local.
    /// Fallback para o cache se a API falhar. Chave: (ano,mês).
    /// </summary>
    public static async Task<Dictionary<(int ano, int mes), decimal>> SelicMensalAsync(string arquivoCache, CancellationToken ct = default)
    {
        var dict = new Dictionary<(int, int), decimal>();
        try
        {
            using var hc = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var inicio = DateTime.Today.AddYears(-10).ToString("dd/MM/yyyy");
            // Asks for the last ten years, which bounds how old a due date can be and still find
            // its rates.
            var json = await hc.GetStringAsync($"https://api.bcb.gov.br/dados/serie/bcdata.sgs.4390/dados?formato=json&dataInicial={inicio}", ct);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(arquivoCache))!);
            // The cache is overwritten only after a successful download, so a failed request keeps
            // the previous file.
            await File.WriteAllTextAsync(arquivoCache, json, ct);
        }
        catch when (File.Exists(arquivoCache)) { /* falha de rede: usa o que tem no cache */ }

        if (File.Exists(arquivoCache))
        {
            var json = await File.ReadAllTextAsync(arquivoCache, ct);
            using var doc = JsonDocument.Parse(json);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var d = DateTime.ParseExact(el.GetProperty("data").GetString()!, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                // The key is year and month only; the day in the date field is ignored.
                dict[(d.Year, d.Month)] = decimal.Parse(el.GetProperty("valor").GetString()!, CultureInfo.InvariantCulture);
            }
        }
        return dict;
    }
}
