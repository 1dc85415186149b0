// Stand-in for the client of the licence and subscription server, which can't be had here. It
// keeps the three calls the licence forms make. As a licence server it always refuses (connected,
// no paid subscription); as a billing service it answers unpaid and makes no charge.
namespace WelraFen.App.Licenca;

public static class AtivacaoOnline
{
    public sealed class Resposta
    {
        public bool Ok { get; init; }
        public bool Conectou { get; init; }
        public string Mensagem { get; init; } = "";
        public string? Serial { get; init; }
        public DateTime? ValidoAte { get; init; }
        public string? Assinatura { get; init; }
        public decimal Valor { get; init; }
        public string PixCopiaCola { get; init; } = "";
        public string PixQrBase64 { get; init; } = "";
        public string? UrlCartao { get; init; }
    }

    private static Resposta Recusa(string mensagem) => new() { Conectou = true, Ok = false, Mensagem = mensagem };

    public static Task<Resposta> AtivarAsync(string codigoInstalacao, string email) =>
        Task.FromResult(Recusa("Não encontramos uma assinatura paga para este e-mail."));

    public static Task<Resposta> VerificarAsync(string codigoInstalacao, string? email) =>
        Task.FromResult(Recusa("Assinatura não encontrada ou não paga."));

    public static Task<Resposta> RenovarAsync(string codigoInstalacao, string email, string plano) =>
        Task.FromResult(Recusa("Pagamento online indisponível nesta instalação: nenhuma cobrança foi feita."));
}
