// Exemplo da parte do integrador (o host): lê a entrada num Beltaro*Envio, cria o plugin por IPluginSolucao,
// chama a operação e imprime a resposta.
// Uso: dotnet run --project exemplo -- <Operacao> [entrada.xml] [url] [certificado.pfx senha]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo
{
    /// <summary>
    /// Command-line host that runs a single plugin operation and prints the text the plugin
    /// returns.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments are positional: operation, input file, URL, then certificate path and
        /// password. A certificate therefore needs all five, so the input file and URL must be
        /// given before it.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Uso: dotnet run --project exemplo -- <Operacao> [entrada.xml] [url] [certificado.pfx senha]");
                // Exit ends the process here, so args[0] below is never read from an empty array.
                Environment.Exit(1);
            }
            string operacao = args[0];
            string entrada = args.Length > 1 ? args[1] : null;
            // The default is the prefix sigiss.Program listens on without arguments, plus
            // servico.asmx.
            string url = args.Length > 2 ? args[2] : "http://localhost:8085/servico.asmx";
            // With four or fewer arguments the certificate stays null, so a path given without a
            // password is ignored rather than rejected.
            X509Certificate2 certificado = args.Length > 4 ? X509CertificateLoader.LoadPkcs12FromFile(args[3], args[4]) : null;

            // The concrete plugin is fixed here; every call after this goes through
            // IPluginSolucao.
            IPluginSolucao plugin = new plugins.plugin_sigiss2();
            string resposta = "";
            switch (operacao)
            {
                case "Versao":
                    plugin.Versao(ref resposta);
                    break;
                case "RetornaURLs":
                    string homologacao = "";
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    resposta = "producao: " + resposta + "\nhomologacao: " + homologacao;
                    break;
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(entrada), url, certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(entrada), url, certificado, 3, 10, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(entrada), url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(entrada), url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(entrada), url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(entrada), url, certificado, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("Operação desconhecida: " + operacao);
                    Environment.Exit(1);
                    break;
            }
            Console.WriteLine(resposta);
        }

        /// <summary>
        /// Deserializes the whole file with XmlSerializer for T, so the root element must be the
        /// one T is mapped to. A null path returns default(T), which is null for any reference
        /// type, and a missing file throws from File.OpenRead.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            if (arquivo == null)
                return default(T);
            using (FileStream fluxo = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(fluxo);
        }
    }
}
