/*
 * Reads installation settings from one fixed registry subkey and turns them into the API base URL,
 * on/off feature flags and a folder path, and writes that folder back for the current user. Each
 * call opens the key again and catches registry errors, returning a fixed default instead, so
 * callers never get an exception from here. The three display flags read only HKLM and count only
 * the exact trimmed text "1" as on, while the log flag is the reverse: on unless the value is "0".
 * Text values go through LerTextoDoRegistro, which tries registry roots in a given order and takes
 * the first non-empty trimmed value.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;

namespace BelviLor.Core
{
    internal static class DominioAIEnvironment
    {
        /// <summary>
        /// The same subkey path is used under HKLM for most reads and under HKCU for the
        /// golden-folder value, which is the only value written.
        /// </summary>
        private const String RegistryPath = @"SOFTWARE\Domínio Sistemas Ltda.\DominioAtendimento\SolbenorAI";
        private const String ConnectionStatusVisibilityValueName = "showConnectionStatusPill";
        private const String CustoAcumuladoValueName = "custoAcumuladoAI";
        private const String EscolherModeloValueName = "escolherModeloAI";
        private const String LogValueName = "logAI";
        private const String ColetaGoldenValueName = "coletaGoldenAI";
        private const String ColetaGoldenPastaValueName = "coletaGoldenPastaAI";
        private const String ApiUrlSuffix = "assistant.example/proxyapi";

        public static String ResolveApiBaseUrl()
        {
            // Lowercasing makes "PROD" match the "prod" check below. Trimming keeps stray spaces
            // in the registry text out of the host name.
            var environment = (LerEnvironmentDoRegistry() ?? String.Empty).Trim().ToLowerInvariant();
            if (environment.Length == 0 || environment == "prod")
                return "https://" + ApiUrlSuffix;

            return "https://" + environment + "." + ApiUrlSuffix;
        }

        /// <summary>
        /// Off unless the HKLM value, once trimmed, is exactly "1". A missing key, a missing value,
        /// "true", "01" or a registry exception all give false.
        /// </summary>
        public static Boolean ResolveShowConnectionStatusPill()
        {
            try
            {
                using var chave = Registry.LocalMachine.OpenSubKey(RegistryPath);
                if (chave == null)
                    return false;

                var valor = chave.GetValue(ConnectionStatusVisibilityValueName);
                return valor != null && String.Equals(valor.ToString()?.Trim(), "1", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same rule as ResolveShowConnectionStatusPill, applied to the accumulated-cost value.
        /// </summary>
        public static Boolean ResolveMostrarCustoAcumulado()
        {
            try
            {
                using var chave = Registry.LocalMachine.OpenSubKey(RegistryPath);
                if (chave == null)
                    return false;

                var valor = chave.GetValue(CustoAcumuladoValueName);
                return valor != null && String.Equals(valor.ToString()?.Trim(), "1", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same rule again, applied to the model-choice value.
        /// </summary>
        public static Boolean ResolveEscolherModelo()
        {
            try
            {
                using var chave = Registry.LocalMachine.OpenSubKey(RegistryPath);
                if (chave == null)
                    return false;

                var valor = chave.GetValue(EscolherModeloValueName);
                return valor != null && String.Equals(valor.ToString()?.Trim(), "1", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reversed default: logging stays on when the key or value is missing or unreadable. Only
        /// a trimmed "0" turns it off, so "false" or "no" still leave it on.
        /// </summary>
        public static Boolean ResolveGravarLog()
        {
            try
            {
                using var chave = Registry.LocalMachine.OpenSubKey(RegistryPath);
                if (chave == null)
                    return true;

                var valor = chave.GetValue(LogValueName);
                if (valor == null)
                    return true;

                return !String.Equals(valor.ToString()?.Trim(), "0", StringComparison.Ordinal);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// HKLM is read before HKCU, so any non-empty machine value decides the result even when it
        /// is not "1". For example, HKLM "0" with HKCU "1" gives false. The reader has already
        /// trimmed the text.
        /// </summary>
        public static Boolean ResolveColetaGolden()
        {
            return String.Equals(LerTextoDoRegistro(ColetaGoldenValueName), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// The order here is the reverse of ResolveColetaGolden. The per-user value, which
        /// SalvarPastaColetaGolden writes, wins over a machine-wide one.
        /// </summary>
        public static String ResolvePastaColetaGolden()
        {
            var pasta = LerTextoDoRegistro(
                ColetaGoldenPastaValueName,
                Registry.CurrentUser,
                Registry.LocalMachine);
            if (!String.IsNullOrWhiteSpace(pasta))
                return pasta.Trim();

            // Fallback is a "golden-coleta" folder beside the assembly file, or under the app
            // domain base directory when the assembly location has no directory part. The folder
            // is only named here, not created.
            var pastaDaDll = Path.GetDirectoryName(typeof(DominioAIEnvironment).Assembly.Location)
                             ?? AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(pastaDaDll, "golden-coleta");
        }

        /// <summary>
        /// Writes only under HKCU and creates the subkey if it is missing. Blank input or any
        /// registry failure returns false instead of throwing, and the text is stored trimmed.
        /// </summary>
        public static bool SalvarPastaColetaGolden(string pasta)
        {
            if (String.IsNullOrWhiteSpace(pasta))
                return false;

            try
            {
                using (var chave = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (chave == null)
                        return false;

                    chave.SetValue(ColetaGoldenPastaValueName, pasta.Trim(), RegistryValueKind.String);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static String LerTextoDoRegistro(String nomeDoValor)
        {
            return LerTextoDoRegistro(nomeDoValor, Registry.LocalMachine, Registry.CurrentUser);
        }

        /// <summary>
        /// Roots are tried in the order given. A root is skipped when its key is missing, its value
        /// is missing or blank after trimming, or reading it throws. Null comes back only when no
        /// root has text.
        /// </summary>
        private static String LerTextoDoRegistro(String nomeDoValor, params RegistryKey[] raizes)
        {
            foreach (var raiz in raizes)
            {
                try
                {
                    using (var chave = raiz.OpenSubKey(RegistryPath))
                    {
                        var valor = chave?.GetValue(nomeDoValor)?.ToString()?.Trim();
                        if (!String.IsNullOrEmpty(valor))
                            return valor;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Reads HKLM only and returns the raw, untrimmed text, or String.Empty on every failure
        /// path. ResolveApiBaseUrl does the trimming and lowercasing.
        /// </summary>
        private static String LerEnvironmentDoRegistry()
        {
            try
            {
                using var chave = Registry.LocalMachine.OpenSubKey(RegistryPath);
                if (chave == null)
                    return String.Empty;

                return chave.GetValue("environmentAI")?.ToString() ?? String.Empty;
            }
            catch
            {
                return String.Empty;
            }
        }
    }
}
