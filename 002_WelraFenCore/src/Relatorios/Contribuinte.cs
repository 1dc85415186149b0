namespace WelraFen.Core.Relatorios;

/// <summary>Titular impresso no DARF e no relatório anual.</summary>
public sealed record Contribuinte(string Nome, string Cpf);
