using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace WelraFen.App.Licenca
{
    /// <summary>
    /// Controla o período de teste e a licença do WelraFen Invest.
    /// - Guarda a data da primeira execução (7 dias grátis).
    /// - Guarda a data da última execução para detectar voltar relógio.
    /// - Salva o estado em dois lugares (AppData do usuário + ProgramData) para
    ///   dificultar reset do período de teste.
    /// </summary>
    public class LicencaManager
    {
        /// <summary>
        /// A trial of 7 days counts the first-run day as day 0.
        /// </summary>
        public const int DiasTrial = 7;
        /// <summary>Tolerância offline (Ativo): após esse tempo sem conseguir revalidar online, o acesso trava até reconectar. Evita "ficar pra sempre" offline.</summary>
        public const int DiasGracaOffline = 5;
        /// <summary>Tenta revalidar online quando faltar pouco para o fim desse período.</summary>
        public const int DiasRevalidarAntes = 7;

        public EstadoLicenca Estado { get; private set; }
        public int DiasRestantes { get; private set; }
        public string CodigoInstalacao { get; }
        public string? Serial { get; private set; }
        public string? Email { get; private set; }
        public DateTime? ValidoAte { get; private set; }
        public string? AssinaturaValidade { get; private set; }
        /// <summary>True quando a assinatura está dentro do período de tolerância e precisa revalidar (em segundo plano).</summary>
        public bool PrecisaRevalidar { get; private set; }

        private DateTime _primeira;
        private DateTime _ultima;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder? volumeNameBuffer,
            int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength,
            out uint fileSystemFlags, StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);

        public LicencaManager()
        {
            // CodigoInstalacao must be set before Carregar, which validates the serial against it.
            var idMaquina = ObterIdMaquina();
            CodigoInstalacao = SerialAlgoritmo.GerarCodigoInstalacao(idMaquina);
            Carregar();
        }

        /// <summary>Checa se o serial atual é válido para este código de instalação.</summary>
        public bool TemSerialValido => SerialAlgoritmo.ValidarSerial(CodigoInstalacao, Serial);

        /// <summary>Dias até o fim da validade assinada (0 se não houver validade).</summary>
        public int DiasAteVencer => ValidoAte is { } v ? (v.Date - DateTime.Today).Days : 0;

        /// <summary>True se o app pode ser usado (teste ou ativado).</summary>
        public bool PodeUsar => Estado == EstadoLicenca.Trial || Estado == EstadoLicenca.Ativado;

        /// <summary>Carrega estado do disco e define o status.</summary>
        private void Carregar()
        {
            var hoje = DateTime.Today;
            DateTime? primeiraAchada = null;
            DateTime? ultimaAchada = null;
            DateTime? furada = null;
            string? serialSalvo = null;
            string? emailSalvo = null;
            string? assinaturaSalva = null;
            bool adulterado = false;

            foreach (var caminho in Locais())
            {
                var leitura = LerArquivo(caminho);
                if (leitura == null) continue;
                // A file that exists but fails to decode, verify or parse marks the whole state as
                // tampered, even when the other copy is intact.
                if (!leitura.Value.ok) { adulterado = true; continue; }

                var (_, p, u, s, vAte, em, assin) = leitura.Value;
                // Across both files the earliest first-run date wins, so deleting one copy cannot
                // restart the trial. The latest last-run date wins, so the clock check uses the
                // newest date seen.
                if (primeiraAchada == null || p < primeiraAchada) primeiraAchada = p;
                if (ultimaAchada == null || u > ultimaAchada) ultimaAchada = u;
                if (!string.IsNullOrEmpty(s)) serialSalvo = s;
                if (!string.IsNullOrEmpty(em)) emailSalvo = em;
                // Serial and email take the last non-empty value in Locais order, so ProgramData
                // overrides AppData. Validity and its signature come together from the file with
                // the latest date, so the verified pair stays consistent.
                if (vAte.HasValue && (furada == null || vAte.Value > furada)) { furada = vAte; assinaturaSalva = assin; }
            }

            _primeira = primeiraAchada ?? hoje;
            _ultima = ultimaAchada ?? hoje;
            Email = emailSalvo;
            // A validity that is missing, unsigned or mismatched is dropped. A valid serial with a
            // null ValidoAte then becomes Vencido in AplicarEstadoAssinatura.
            if (ValidadeAssinada(emailSalvo, serialSalvo, furada, assinaturaSalva))
            {
                ValidoAte = furada;
                AssinaturaValidade = assinaturaSalva;
            }
            else
            {
                ValidoAte = null;
                AssinaturaValidade = null;
            }

            // Voltar relógio para trás (inclusive lag do PC) = suspeito. Mas só se a
            // diferença for bem maior que 1 dia (fuso + diurno).
            if (hoje < _ultima.AddDays(-1))
                adulterado = true;

            // Tampering returns before Salvar, so the stored files are never rewritten. Example:
            // last run on the 10th, today the 8th gives 8 < 9 and counts as tampered; today the
            // 9th does not.
            if (adulterado)
            {
                Estado = EstadoLicenca.Adulterado;
                DiasRestantes = 0;
                return;
            }

            // Last-run only moves forward. A clock up to one day behind is tolerated and is not
            // written back.
            if (hoje > _ultima) _ultima = hoje;

            if (SerialAlgoritmo.ValidarSerial(CodigoInstalacao, serialSalvo))
            {
                Serial = serialSalvo;
                AplicarEstadoAssinatura();
                Salvar();
                return;
            }

            // First run on the 1st and today the 3rd gives idx 2 and 5 days left. From the 8th on,
            // the state is Expirado.
            var idx = (hoje - _primeira).Days;
            DiasRestantes = Math.Max(0, DiasTrial - idx);
            Estado = DiasRestantes > 0 ? EstadoLicenca.Trial : EstadoLicenca.Expirado;

            Salvar();
        }

        /// <summary>Ativa a licença com serial + validade assinada.</summary>
        public bool Ativar(string serialDigitado, DateTime? validoAte, string? email, string? assinatura)
        {
            if (!SerialAlgoritmo.ValidarSerial(CodigoInstalacao, serialDigitado))
                return false;

            // The serial is stored trimmed. ValidarSerial has already accepted the raw input.
            Serial = serialDigitado.Trim();
            Email = string.IsNullOrWhiteSpace(email) ? Email : email.Trim();
            // If the signature does not verify, the previous ValidoAte is kept. The return value
            // reflects the resulting state, so a valid serial with an old, lapsed validity returns
            // false.
            if (ValidadeAssinada(Email, Serial, validoAte, assinatura) && validoAte != null)
            {
                ValidoAte = validoAte.Value.Date;
                AssinaturaValidade = assinatura;
            }

            AplicarEstadoAssinatura();
            Salvar();
            return Estado == EstadoLicenca.Ativado;
        }

        /// <summary>Revalida a assinatura com o servidor (quando já estava ativo).</summary>
        public void AtualizarValidade(DateTime validoAte, string? email, string? assinatura)
        {
            Email = string.IsNullOrWhiteSpace(email) ? Email : email.Trim();
            // Serial must already be set, because the signed payload includes it.
            if (!ValidadeAssinada(Email, Serial, validoAte, assinatura))
                return;

            ValidoAte = validoAte.Date;
            AssinaturaValidade = assinatura;
            AplicarEstadoAssinatura();
            Salvar();
        }

        /// <summary>Aplica o resultado de uma tentativa de revalidação em segundo plano.
        /// Se conectou e validou: atualiza a validade.
        /// Se conectou e recusou (cancelado/trocado): trava. Se não conectou: mantém o estado
        /// offline (assinatura em dia ou tolerância).</summary>
        public void AplicarRevalidacao(bool conectou, bool ok, DateTime? validoAte, string? assinatura)
        {
            if (!conectou) return; // sem internet — deixa como está
            if (ok && validoAte != null) AtualizarValidade(validoAte.Value, null, assinatura);
            else
            {
                // Pagamento não caiu/cancelado: recua a validade para que AplicarEstadoAssinatura
                // trate a assinatura como vencida
                ValidoAte = DateTime.Today.AddDays(-DiasRevalidarAntes);
                // An empty signature is saved. On the next Carregar, ValidadeAssinada fails and
                // ValidoAte loads as null, so the state stays Vencido after a restart. Meanwhile,
                // today minus 7 days is past the 5-day grace.
                AssinaturaValidade = null;
                AplicarEstadoAssinatura();
                Salvar();
            }
        }

        /// <summary>True se o app, estando Ativo, está perto do vencimento da assinatura e
        /// ainda não mostrou o lembrete de hoje.</summary>
        public bool DeveLembrarRenovacao(int diasAntes = 7)
        {
            if (Estado != EstadoLicenca.Ativado || ValidoAte == null) return false;
            if (DiasAteVencer > diasAntes) return false;
            var ultimo = LerUltimoAviso();
            // The reminder file is shared with DeveLembrarTrial. One record per day silences both
            // reminders.
            return ultimo == null || ultimo != DateTime.Today; // 1x por dia
        }

        private static string CaminhoAviso() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyroTec", "WelraFen", "aviso_renov.txt");
        private static DateTime? LerUltimoAviso()
        {
            try { return DateTime.TryParseExact(File.ReadAllText(CaminhoAviso()).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null; }
            catch { return null; }
        }
        public void RegistrarLembrete()
        {
            try
            {
                var c = CaminhoAviso();
                Directory.CreateDirectory(Path.GetDirectoryName(c)!);
                File.WriteAllText(c, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>Teste grátis: True se está em trial e caindo (≤2 dias) e ainda não avisou hoje.</summary>
        public bool DeveLembrarTrial(int diasAntes = 2)
        {
            if (Estado != EstadoLicenca.Trial) return false;
            if (DiasRestantes > diasAntes) return false;
            var ultimo = LerUltimoAviso();
            return ultimo == null || ultimo != DateTime.Today;
        }

        private void AplicarEstadoAssinatura()
        {
            var hoje = DateTime.Today;
            DiasRestantes = 0;
            // PrecisaRevalidar is not touched on this branch and keeps whatever value it had
            // before.
            if (!TemSerialValido)
            {
                var i = (hoje - _primeira).Days;
                DiasRestantes = Math.Max(0, DiasTrial - i);
                Estado = DiasRestantes > 0 ? EstadoLicenca.Trial : EstadoLicenca.Expirado;
                return;
            }

            if (ValidoAte is { } vAte)
            {
                // With ValidoAte on the 10th, access stays Ativado through the 15th and
                // PrecisaRevalidar turns true from the 3rd.
                if (hoje <= vAte.AddDays(DiasGracaOffline))
                {
                    Estado = EstadoLicenca.Ativado;
                    PrecisaRevalidar = hoje >= vAte.AddDays(-DiasRevalidarAntes);
                }
                else
                {
                    Estado = EstadoLicenca.Vencido;
                    PrecisaRevalidar = true;
                }
            }
            else
            {
                Estado = EstadoLicenca.Vencido;
                PrecisaRevalidar = true;
            }
        }

        /// <summary>
        /// Email is trimmed and lowercased, codes are normalized and the date uses a fixed format.
        /// Changing any part makes every stored signature fail to verify.
        /// </summary>
        private string PayloadValidade(string? email, string? serial, DateTime validoAte)
            => $"{email?.Trim().ToLowerInvariant()}|{SerialAlgoritmo.NormalizarCodigo(serial)}|{SerialAlgoritmo.NormalizarCodigo(CodigoInstalacao)}|{validoAte:yyyy-MM-dd}";

        private bool ValidadeAssinada(string? email, string? serial, DateTime? validoAte, string? assinatura)
            => validoAte.HasValue && LicencaCrypto.Verificar(PayloadValidade(email, serial, validoAte.Value), assinatura);

        // ---------------- Armazenamento ----------------

        private void Salvar()
        {
            var validoAteText = ValidoAte?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            var dados = $"{_primeira:yyyy-MM-dd}|{_ultima:yyyy-MM-dd}|{Serial ?? ""}|{validoAteText}|{Email ?? ""}|{AssinaturaValidade ?? ""}";
            // The HMAC covers the pipe-joined fields. A '|' inside serial or email would shift the
            // field positions when LerArquivo splits them.
            var assinatura = Convert.ToHexString(new HMACSHA256(Chave).ComputeHash(Encoding.UTF8.GetBytes(dados)));
            var cifrado = Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(dados + "\n" + assinatura)));

            foreach (var caminho in Locais())
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
                    // Write failures are ignored per location. If one folder is not writable, only
                    // the other copy is updated.
                    File.WriteAllText(caminho, cifrado);
                }
                catch { }
            }
        }

        /// <summary>Retorna (ok, primeira, ultima, serial, validoAte, email, assinatura). null se não existe; ok=false se adulterado.</summary>
        private (bool ok, DateTime primeira, DateTime ultima, string? serial, DateTime? validoAte, string? email, string? assinatura)? LerArquivo(string caminho)
        {
            try
            {
                if (!File.Exists(caminho)) return null;
                var cifrado = File.ReadAllText(caminho).Trim();
                var bytes = Xor(Convert.FromBase64String(cifrado));
                var texto = Encoding.UTF8.GetString(bytes);
                // Splits on the last newline because the hex signature contains none.
                var sep = texto.LastIndexOf('\n');
                if (sep < 0) return (false, default, default, "", null, "", "");

                var dados = texto[..sep];
                var assinaturaArq = texto[(sep + 1)..];
                var esperada = Convert.ToHexString(new HMACSHA256(Chave).ComputeHash(Encoding.UTF8.GetBytes(dados)));
                if (!string.Equals(assinaturaArq, esperada, StringComparison.OrdinalIgnoreCase))
                    return (false, default, default, "", null, "", "");

                var partes = dados.Split('|');
                // Fields 0 and 1 are required. Too few fields or a bad date throws, is caught and
                // reads as tampered. Fields 2 to 5 are optional.
                var p = DateTime.ParseExact(partes[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var u = DateTime.ParseExact(partes[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var s = partes.Length > 2 ? partes[2] : "";
                DateTime? vAte = partes.Length > 3 && DateTime.TryParseExact(partes[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
                var em = partes.Length > 4 ? partes[4] : "";
                var ass = partes.Length > 5 ? partes[5] : "";
                return (true, p, u, s, vAte, em, ass);
            }
            catch
            {
                return (false, default, default, "", null, "", "");
            }
        }

        private static byte[] Xor(byte[] data)
        {
            var outp = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                outp[i] = (byte)(data[i] ^ Chave[i % Chave.Length]);
            return outp;
        }

        private static System.Collections.Generic.IEnumerable<string> Locais()
        {
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyroTec", "WelraFen", "lic.dat");
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "CyroTec", "WelraFen", "lic.dat");
        }

        // ---------------- Identidade da máquina ----------------

        private static string ObterIdMaquina()
        {
            uint serial = 0;
            try
            {
                GetVolumeInformation(
                    Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "C:\\",
                    null, 0, out serial, out _, out _, null, 0);
            }
            catch { }

            // The ID depends on the machine name and the system volume serial. Renaming the
            // machine or reformatting the volume changes CodigoInstalacao and stops the saved
            // serial from validating. If the call fails, the serial part is "00000000".
            return $"{Environment.MachineName}|{serial:X8}";
        }

        private static readonly byte[] Chave = Encoding.UTF8.GetBytes("CHAVE_LICENCA_PLACEHOLDER");
    }
}
