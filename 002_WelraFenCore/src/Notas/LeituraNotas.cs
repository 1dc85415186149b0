using WelraFen.Core.Dominio;

namespace WelraFen.Core.Notas;

/// <summary>Resultado da leitura de um ou mais PDFs: notas lidas e erros por arquivo.</summary>
public sealed class LeituraNotas
{
    public List<NotaLida> Notas { get; } = new();
    public List<string> Erros { get; } = new();
}

/// <summary>Nota lida do PDF, com o que não foi interpretado e a conferência do líquido.</summary>
public sealed class NotaLida
{
    public Nota Nota { get; set; } = new();
    public List<string> LinhasNaoLidas { get; } = new();
    public List<string> Avisos { get; } = new();
    /// <summary>Líquido da nota menos o calculado; nulo quando a nota não traz "Líquido para".</summary>
    public decimal? DiferencaConferencia { get; set; }
    /// <summary>Líquido conferido até um centavo de diferença (arredondamentos da corretora).</summary>
    public bool Conferida => DiferencaConferencia is { } d && Math.Abs(d) <= 0.01m;
}
