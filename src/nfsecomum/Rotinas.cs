/*
 * Builds a fixed error reply in the ABRASF namespace for operations a municipality does not offer.
 */
namespace nfsecomum
{
    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            // The root is the operation name plus Resposta, so "CancelarNfse" yields a
            // CancelarNfseResposta root holding error code E999.
            return "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                   "<ListaMensagemRetorno>" +
                   "<MensagemRetorno>" +
                   "<Codigo>E999</Codigo>" +
                   "<Mensagem>Operação " + operacao + " não implementada para este município</Mensagem>" +
                   "<Correcao>Utilize uma operação disponível no município</Correcao>" +
                   "</MensagemRetorno>" +
                   "</ListaMensagemRetorno>" +
                   "</" + operacao + "Resposta>";
        }
    }
}
