namespace WelraFen.Core.Calculo;

/// <summary>
/// Calendário bancário: feriados nacionais fixos, Carnaval (segunda e terça), Sexta-feira Santa,
/// Corpus Christi e, desde 2024, Consciência Negra, além de feriados extras informados.
/// A DARF vence no último dia útil do mês seguinte ao da operação.
/// </summary>
public static class Calendario
{
    /// <summary>Domingo de Páscoa (algoritmo anónimo gregoriano).</summary>
    public static DateTime Pascoa(int ano)
    {
        // Integer division and modulo are relied on throughout; every intermediate value stays
        // non-negative for years from 1 on, so C# truncation matches floor.
        var a = ano % 19;
        var b = ano / 100;
        var c = ano % 100;
        var d = b / 4; var e = b % 4;
        var f = (b + 8) / 25;
        var g = (b - f + 1) / 3;
        var h = (19 * a + b - d - g + 15) % 30;
        var i = c / 4; var k = c % 4;
        var l = (32 + 2 * e + 2 * i - h - k) % 7;
        var m = (a + 11 * h + 22 * l) / 451;
        // mes evaluates to 3 or 4, and dia to the day in that month.
        var mes = (h + l - 7 * m + 114) / 31;
        var dia = ((h + l - 7 * m + 114) % 31) + 1;
        return new DateTime(ano, mes, dia);
    }

    /// <summary>
    /// A new set is built on each call; EhDiaUtil calls this for every day it checks.
    /// </summary>
    public static HashSet<DateTime> FeriadosBancarios(int ano)
    {
        var pascoa = Pascoa(ano);
        var s = new HashSet<DateTime>
        {
            new DateTime(ano, 1, 1),       // Confraternização Universal
            new DateTime(ano, 4, 21),      // Tiradentes
            new DateTime(ano, 5, 1),       // Dia do Trabalho
            new DateTime(ano, 9, 7),       // Independência do Brasil
            new DateTime(ano, 10, 12),     // Nossa Senhora Aparecida
            new DateTime(ano, 11, 2),      // Finados
            new DateTime(ano, 11, 15),     // Proclamação da República
            new DateTime(ano, 12, 25),     // Natal
            pascoa.AddDays(-48),           // segunda de Carnaval
            pascoa.AddDays(-47),           // terça de Carnaval
            pascoa.AddDays(-2),            // Sexta-feira Santa
            pascoa.AddDays(60),            // Corpus Christi
        };
        // Years before 2024 do not get November 20 as a holiday.
        if (ano >= 2024) s.Add(new DateTime(ano, 11, 20)); // Consciência Negra (Lei 14.759/2023)
        return s;
    }

    public static bool EhDiaUtil(DateTime d, ISet<DateTime>? extras = null)
    {
        // The time part is dropped so a date with a time still matches holiday entries, which are
        // at midnight.
        d = d.Date;
        if (d.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) return false;
        if (FeriadosBancarios(d.Year).Contains(d)) return false;
        if (extras is not null && extras.Contains(d)) return false;
        return true;
    }

    /// <summary>
    /// Walks back from the last calendar day; with no business day in the month it would pass into
    /// the previous month.
    /// </summary>
    public static DateTime UltimoDiaUtil(int ano, int mes, ISet<DateTime>? extras = null)
    {
        var d = new DateTime(ano, mes, DateTime.DaysInMonth(ano, mes));
        while (!EhDiaUtil(d, extras)) d = d.AddDays(-1);
        return d;
    }

    /// <summary>Último dia útil do mês subsequente ao da operação.</summary>
    public static DateTime VencimentoDarf(int ano, int mes, ISet<DateTime>? extras = null)
    {
        // Starting from day 1 before adding a month keeps a short month from changing the month.
        // Example: December 2024 gives the last business day of January 2025.
        var proximo = new DateTime(ano, mes, 1).AddMonths(1);
        return UltimoDiaUtil(proximo.Year, proximo.Month, extras);
    }

    /// <summary>N-ésimo dia da semana do mês (ex.: 3ª sexta-feira).</summary>
    public static DateTime NesimoDiaSemana(int ano, int mes, DayOfWeek dia, int n)
    {
        // n is not bounded here; a fifth weekday can land in the next month.
        var d = new DateTime(ano, mes, 1);
        while (d.DayOfWeek != dia) d = d.AddDays(1);
        return d.AddDays(7 * (n - 1));
    }

    /// <summary>
    /// Vencimento das séries de opções: a <paramref name="semana"/>-ésima sexta-feira quando
    /// informada; senão a 3ª sexta-feira a partir de 05/2021 e a 3ª segunda-feira antes disso.
    /// Se cair em dia não útil, recua para o dia útil anterior.
    /// </summary>
    public static DateTime VencimentoOpcao(int ano, int mes, int? semana = null)
    {
        DateTime d;
        // An explicit week always picks Friday, whatever the date rule.
        if (semana is { } n) d = NesimoDiaSemana(ano, mes, DayOfWeek.Friday, n);
        else if (new DateTime(ano, mes, 1) >= new DateTime(2021, 5, 1))
            d = NesimoDiaSemana(ano, mes, DayOfWeek.Friday, 3);
        else d = NesimoDiaSemana(ano, mes, DayOfWeek.Monday, 3);
        while (!EhDiaUtil(d)) d = d.AddDays(-1);
        return d;
    }
}
