using WelraFen.Core.Dominio;

namespace WelraFen.Core.Calculo;

/// <summary>
/// Rateio dos custos da nota (<see cref="Nota.CustosTotais"/>) entre as operações da nota,
/// sempre proporcional ao valor de cada operação.
///
/// Determinismo: resíduo de arredondamento vai para a MAIOR operação (desempate = primeira na ordem
/// da nota). Escalável a N operações (loop genérico).
/// </summary>
public static class RateioCustos
{
    /// <summary>Rateia <see cref="Nota.CustosTotais"/> entre as operações. Idempotente (sobrescreve os custos).</summary>
    public static void Ratear(Nota nota)
    {
        var ops = nota.Operacoes;
        if (ops.Count == 0) return;

        decimal totalBase = Math.Round(nota.CustosTotais, 2, MidpointRounding.AwayFromZero);
        decimal somaValor = ops.Sum(o => o.Valor);

        if (somaValor <= 0m)
        {
            foreach (var o in ops) o.Custos = 0m;
            // With zero or negative total value nothing can be apportioned, so the first operation
            // carries the whole cost to keep the note's total intact.
            if (totalBase != 0m) ops[0].Custos = totalBase; // preserva o total caso valor seja zero
            return;
        }

        decimal alocado = 0m;
        int indiceMaior = 0;
        for (int i = 0; i < ops.Count; i++)
        {
            // Each share is rounded to cents separately, so their sum can miss the total: 0.10
            // split across three equal operations gives 0.03 × 3 = 0.09.
            decimal rateado = Math.Round(totalBase * ops[i].Valor / somaValor, 2, MidpointRounding.AwayFromZero);
            ops[i].Custos = rateado;
            alocado += rateado;
            // Strict greater-than keeps the earliest operation on ties, which makes the residue
            // target deterministic.
            if (ops[i].Valor > ops[indiceMaior].Valor) indiceMaior = i;
        }

        // O resíduo de arredondamento (em geral ±0,01) entra na MAIOR operação de forma que a soma
        // confira com o total de custos original.
        ops[indiceMaior].Custos += totalBase - alocado;
    }
}
