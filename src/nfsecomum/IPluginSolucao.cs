/*
 * Defines what each municipality plugin exposes: version and endpoint queries, plus one call per
 * NFS-e operation taking a Beltaro* request envelope, a URL and an X509 certificate. Results come
 * back through ref string parameters, so callers must pass an assigned variable.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum
{
    // Interface pela qual o integrador chama cada plugin de prefeitura
    public interface IPluginSolucao
    {
        void Versao(ref string versao);

        void RetornaURLs(ref string producao, ref string homologacao);

        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, String url, X509Certificate2 certificado, ref String resposta);

        /// <summary>
        /// Differs from BeltaroEnviarLoteRps only by the extra tentativas and intervalo integers.
        /// </summary>
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, String url, X509Certificate2 certificado, int tentativas, int intervalo, ref String resposta);

        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, String url, X509Certificate2 certificado, ref String resposta);

        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, String url, X509Certificate2 certificado, ref String resposta);

        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, String url, X509Certificate2 certificado, ref String resposta);

        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, String url, X509Certificate2 certificado, ref String resposta);
    }
}
