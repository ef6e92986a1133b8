/*
 * Bridges the program's common nfsetipos request types to an NFS-e web service that uses the
 * nfse_sigiss2 schema. Each Beltaro* entry point converts its request with a Converte*Envio
 * method, serializes it with XmlSerializer, signs it when a certificate is given, validates it
 * against nfse_sigiss2.xsd and posts it through Transmite inside a SOAP envelope. A string-based
 * Converte*Resposta method then reads the raw reply by local element names in any namespace and
 * rebuilds a common-format reply by string concatenation, handed back through the ref resposta
 * parameter. Per-CNPJ settings "formataNumero" and "Timeout" come from
 * BuscaComplementosConfigurador.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using nfse_sigiss2;
using nfsecomum;
using nfsetipos;
using System.Xml.XPath;
using System.Globalization;
using System.Net.Security;

namespace plugins
{
    /// <summary>
    /// Plugin entry class. Apart from its constants, its only instance state is the protocolo
    /// field. Besides logging, each entry point works only on its arguments, the configurator
    /// lookups and the network.
    /// </summary>
    public class plugin_sigiss2 : IPluginSolucao
    {
        /// <summary>
        /// Reported to the host by Versao. VERSAO below is only written into log lines, so a log
        /// shows which plugin version handled a call.
        /// </summary>
        private const string VERSAONOVA = "8";
        private const string VERSAO = "v8 01/08/2022";

        /// <summary>
        /// Target namespace passed to ValidadorXml together with nfse_sigiss2.xsd for every
        /// outgoing document. The same URI appears as a literal default namespace in the hand-built
        /// replies.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Sent verbatim inside CDATA as nfseCabecMsg with every operation. Its versao 2.03 matches
        /// the LoteRps.versao set in ConverteEnviarLoteRpsEnvio, so changing one without the other
        /// makes header and data disagree.
        /// </summary>
        private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.03\"><versaoDados>2.03</versaoDados></cabecalho>";
        /// <summary>
        /// Written only by ConverteEnviarLoteRpsResposta(object) when a Protocolo item is
        /// converted. It stays null on an instance until then, and each later conversion overwrites
        /// it.
        /// </summary>
        string protocolo;

        /// <summary>
        /// Returns VERSAONOVA through the ref argument; the caller's value is replaced, not read.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Hands back the production and test endpoints. Both contain a literal &lt;municipio&gt;
        /// token that this method leaves in place; the URL actually posted to reaches the Beltaro
        /// methods separately, as their url argument.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://abrasf<municipio>.sigbancos.com.br/servico.asmx";
            homologacao = "http://abrasf<municipio>teste.sigbancos.com.br/servico.asmx";
        }

        /// <summary>
        /// Certificate callback in the RemoteCertificateValidationCallback shape: it logs the
        /// subject and accepts the server certificate only when the SSL policy check found no error
        /// of any kind, so a name mismatch or an untrusted chain rejects the connection.
        /// </summary>
        private static Boolean ValidaCertificado(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a batch of RPS in this order: convert, serialize, sign (each RPS first, then the
        /// batch), validate, transmit, then parse the reply. Only the reply parsing sits inside the
        /// try. A conversion error such as an unknown service item, or a network exception raised
        /// by Transmite, therefore leaves this method as an exception instead of becoming a
        /// ListaMensagemRetorno reply.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio,
                                        String url,
                                        X509Certificate2 certificado,
                                        ref String resposta)
        {
            Log.WriteLine("plugin_sigiss2 BeltaroEnviarLoteRps " + VERSAO);

            // The whole envio is passed rather than envio.EnviarLoteRpsEnvio because the converter
            // also reads the per-RPS ComplementoServicos held by the wrapper.
            nfse_sigiss2.EnviarLoteRpsEnvio envioConvertido = ConverteEnviarLoteRpsEnvio(envio);

            //Assina e serializa envio lote
            Stream xmlEnvio = new MemoryStream(512000);
            // Serialization round trip shared by all entry points. XmlSerializer writes into the
            // MemoryStream, whose 512000 argument is only its starting capacity and grows for
            // larger documents. The stream is rewound, read back into a byte array of exactly its
            // length, and decoded as UTF-8 to get the text that is logged, loaded and sent.
            XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_sigiss2.EnviarLoteRpsEnvio));
            serializerEnvio.Serialize(xmlEnvio, envioConvertido);
            // Without rewinding, the position would sit at the end of what was written, and Read
            // would copy nothing into dataEnvio.
            xmlEnvio.Seek(0, SeekOrigin.Begin);
            Byte[] dataEnvio = new Byte[xmlEnvio.Length];
            xmlEnvio.Read(dataEnvio, 0, (int)xmlEnvio.Length);
            String result;
            result = System.Text.Encoding.UTF8.GetString(dataEnvio);
            Log.WriteLine("ENVIO convertido\r\n" + result);

            var xmlDocEnvio = new System.Xml.XmlDocument();
            // The text is loaded into a DOM because AssinadorXml works on an XmlDocument passed by
            // ref, and ValidadorXml also takes the document.
            xmlDocEnvio.LoadXml(result);
            // Without a certificate the batch is not signed at all, but it is still validated and
            // transmitted.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                // Each Rps is signed before the LoteRps that contains it, so the batch signature
                // is computed over a document that already holds the per-RPS signatures. Reversing
                // the two calls would change the batch content after its signature was made.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmlDocEnvio);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlDocEnvio);
            }

            // Re-read after signing so the logged and transmitted text carries the signature
            // elements. Without a certificate this equals the serialized text.
            result = xmlDocEnvio.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + result);

            // Validation runs on the signed document, so the schema check covers the signature
            // elements as well as the data.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_sigiss2.xsd", xmlDocEnvio);
            // The batch CNPJ is passed only so Transmite can look up a per-CNPJ Timeout.
            // RecepcionarLoteRps is the SOAP operation element name.
            string respfinal = Transmite(url, certificado, "RecepcionarLoteRps", result, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);

            Log.WriteLine("RESPOSTA\r\n" + respfinal);
            int inicio;
            int fim;

            XmlNodeList numeroLoteEnvio = null;
            XmlNodeList dataRecebimentoEnvio = null;
            XmlNodeList listaMensagemRetornoEnvio = null;
            XmlNodeList listaCodigoEnvio = null;
            XmlNodeList listaMensagemEnvio = null;
            XmlNodeList protocoloEnvio = null;
            try
            {
                // The reply is the raw SOAP text. When the inner reply arrives as escaped text,
                // the entities are turned back into markup and the string is cut to the
                // EnviarLoteRpsResposta element so it parses on its own. Otherwise the whole
                // envelope is parsed, and the tag lookups below find the elements wherever they
                // sit.
                if (respfinal.Contains("&lt;") || respfinal.Contains("&gt;"))
                {
                    respfinal = respfinal.Replace("&lt;", "<").Replace("&gt;", ">");

                    inicio = respfinal.IndexOf("<EnviarLoteRpsResposta");
                    respfinal = respfinal.Substring(inicio);
                    // 24 is the length of "</EnviarLoteRpsResposta>", so the cut keeps everything
                    // from the first opening tag through the end of the last closing tag. If no
                    // opening tag exists, IndexOf gives -1, Substring throws, and the catch below
                    // reports it.
                    fim = respfinal.LastIndexOf("</EnviarLoteRpsResposta>") + 24;
                    respfinal = respfinal.Substring(0, fim);
                    Log.WriteLine("RESPOSTA TRATADA\r\n" + respfinal);
                }

                var xmlDoc = new System.Xml.XmlDocument();
                // With a null resolver, no external DTD or entity is fetched while parsing the
                // service reply.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(respfinal);
                // The "*" namespace argument matches the local name in any namespace. The lookups
                // therefore work whether the reply uses the schema namespace, a prefix or no
                // namespace at all.
                numeroLoteEnvio = xmlDoc.GetElementsByTagName("NumeroLote", "*");
                dataRecebimentoEnvio = xmlDoc.GetElementsByTagName("DataRecebimento", "*");
                protocoloEnvio = xmlDoc.GetElementsByTagName("Protocolo", "*");
                listaMensagemRetornoEnvio = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                listaCodigoEnvio = xmlDoc.GetElementsByTagName("Codigo", "*");
                listaMensagemEnvio = xmlDoc.GetElementsByTagName("Mensagem", "*");

                // A Protocolo element means the batch was accepted. The [0] reads of NumeroLote
                // and DataRecebimento assume both are present; if either is missing, the member
                // access throws and the catch produces the generic error reply.
                if (protocoloEnvio != null && protocoloEnvio.Count > 0)
                {
                    // Keeps the first 10 characters, the yyyy-MM-dd part of a timestamp, and the
                    // reply appends T00:00:00, so the received time of day is dropped. A
                    // DataRecebimento shorter than 10 characters makes Substring throw into the
                    // catch.
                    String data = dataRecebimentoEnvio[0].InnerText.Substring(0, 10).Trim();
                    // The success reply is rebuilt from the three values instead of passing the
                    // service text through, so its layout and namespaces are fixed however the
                    // service wrapped them.
                    resposta = "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                   "<NumeroLote>" + numeroLoteEnvio[0].InnerText + "</NumeroLote>" +
                                   "<DataRecebimento>" + data + "T00:00:00" + "</DataRecebimento>" +
                                   "<Protocolo>" + protocoloEnvio[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                }
                else if (listaMensagemRetornoEnvio != null && listaMensagemRetornoEnvio.Count > 0)
                {
                    // Each MensagemRetorno node is rewritten by the XmlNodeList overload, which
                    // fills defaults for missing children. When the reply has neither Protocolo
                    // nor MensagemRetorno, resposta keeps whatever value the caller passed in.
                    respfinal = "";
                    ConverteListaMensagemRetorno(listaMensagemRetornoEnvio, out respfinal);
                    resposta = "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                     "<ListaMensagemRetorno>" +
                                     respfinal +
                                     "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch (System.Exception ex)
            {
                // Any parsing failure is reported as a reply with code E, the exception message in
                // Correcao and the full exception text in the log.
                Log.WriteLine("Nota com erro 2: catch: " + ex.ToString());
                resposta = "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                    "<ListaMensagemRetorno>" +
                                    "<MensagemRetorno>" +
                                    "<Codigo>E</Codigo>" +
                                    "<Mensagem>Verficiar Log do integrador para identificar erro</Mensagem>" +
                                    "<Correcao>" + ex.Message + "</Correcao>" +
                                    "</MensagemRetorno>" +
                                    "</ListaMensagemRetorno>" +
                                    "</EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Synchronous sending is not offered here. The reply is whatever
        /// Rotinas.OperacaoNaoImplementada builds, and tentativas and intervalo are not read.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio,
                                                String url,
                                                X509Certificate2 certificado,
                                                int tentativas,
                                                int intervalo,
                                                ref String resposta)
        {
            Log.WriteLine("plugin_sigiss2 BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Batch status query: the same round trip as sending, but the request is never signed. The
        /// reply is interpreted by the string-based ConverteConsultarLoteRpsResposta.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio,
                                           String url,
                                           X509Certificate2 certificado,
                                           ref String resposta)
        {
            Log.WriteLine("plugin_sigiss2 BeltaroConsultarLoteRps " + VERSAO);

            nfse_sigiss2.ConsultarLoteRpsEnvio envioConvertido = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);

            //Serializa envio lote
            Stream xmlEnvio = new MemoryStream(512000);
            XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_sigiss2.ConsultarLoteRpsEnvio));
            serializerEnvio.Serialize(xmlEnvio, envioConvertido);
            xmlEnvio.Seek(0, SeekOrigin.Begin);
            Byte[] dataEnvio = new Byte[xmlEnvio.Length];
            xmlEnvio.Read(dataEnvio, 0, (int)xmlEnvio.Length);
            String result;
            result = System.Text.Encoding.UTF8.GetString(dataEnvio);
            Log.WriteLine("ENVIO convertido\r\n" + result);

            var xmlDocEnvio = new System.Xml.XmlDocument();
            xmlDocEnvio.LoadXml(result);
            // Query requests are validated but not signed. The certificate still reaches
            // Transmite, which attaches it only for https URLs.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_sigiss2.xsd", xmlDocEnvio);

            // The prestador CNPJ keys the Timeout lookup. ConsultarLoteRps is both the operation
            // element name and the prefix of the ConsultarLoteRpsResult element that the reply
            // parser looks for first.
            string respfinal = Transmite(url, certificado, "ConsultarLoteRps", result, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
            Log.WriteLine("RESPOSTA\r\n" + respfinal);

            // respfinal is a string, so this binds to the string overload, not the object-graph
            // overload further down.
            resposta = ConverteConsultarLoteRpsResposta(respfinal);

        }
        /// <summary>
        /// Query of one NFS-e by its RPS identification. The operation sent is ConsultarNfsePorRps,
        /// and the reply parser looks first for ConsultarNfsePorRpsResult, so the two names must
        /// change together.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio,
                                            String url,
                                            X509Certificate2 certificado,
                                            ref String resposta)
        {
            Log.WriteLine("plugin_sigiss2 BeltaroConsultarNfseRps " + VERSAO);

            nfse_sigiss2.ConsultarNfseRpsEnvio envioConvertido = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            //Serializa envio lote
            Stream xmlEnvio = new MemoryStream(512000);
            XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_sigiss2.ConsultarNfseRpsEnvio));
            serializerEnvio.Serialize(xmlEnvio, envioConvertido);
            xmlEnvio.Seek(0, SeekOrigin.Begin);
            Byte[] dataEnvio = new Byte[xmlEnvio.Length];
            xmlEnvio.Read(dataEnvio, 0, (int)xmlEnvio.Length);
            String result;
            result = System.Text.Encoding.UTF8.GetString(dataEnvio);
            Log.WriteLine("ENVIO convertido\r\n" + result);

            var xmlDocEnvio = new System.Xml.XmlDocument();
            xmlDocEnvio.LoadXml(result);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_sigiss2.xsd", xmlDocEnvio);

            string respfinal = Transmite(url, certificado, "ConsultarNfsePorRps", result, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
            Log.WriteLine("RESPOSTA\r\n" + respfinal);
            resposta = ConverteConsultarNfseRpsResposta(respfinal);
        }
        /// <summary>
        /// Query by a range of NFS-e numbers. Depending on the formataNumero setting, the first
        /// four characters of each range number may be removed. The reply is read by the string
        /// overload of ConverteConsultarNfseResposta.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio,
                                        String url,
                                        X509Certificate2 certificado,
                                        ref String resposta)
        {
            Log.WriteLine("plugin_sigiss2 BeltaroConsultarNfse " + VERSAO);

            nfse_sigiss2.ConsultarNfseFaixaEnvio envioConvertido = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

            //Serializa envio lote
            Stream xmlEnvio = new MemoryStream(512000);
            XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_sigiss2.ConsultarNfseFaixaEnvio));
            serializerEnvio.Serialize(xmlEnvio, envioConvertido);
            xmlEnvio.Seek(0, SeekOrigin.Begin);
            Byte[] dataEnvio = new Byte[xmlEnvio.Length];
            xmlEnvio.Read(dataEnvio, 0, (int)xmlEnvio.Length);
            String result;
            result = System.Text.Encoding.UTF8.GetString(dataEnvio);
            Log.WriteLine("ENVIO convertido\r\n" + result);

            var xmlDocEnvio = new System.Xml.XmlDocument();
            xmlDocEnvio.LoadXml(result);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_sigiss2.xsd", xmlDocEnvio);

            string respfinal = Transmite(url, certificado, "ConsultarNfsePorFaixa", result, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
            Log.WriteLine("RESPOSTA\r\n" + respfinal);
            resposta = ConverteConsultarNfseResposta(respfinal);
        }

        /// <summary>
        /// Cancellation of one NFS-e. Only InfPedidoCancelamento is signed, and the whole original
        /// envio is passed on to the reply parser so that a success can be echoed back from the
        /// request.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio,
                                        String url,
                                        X509Certificate2 certificado,
                                        ref String resposta)
        {
            Log.WriteLine("plugin_sigiss2 BeltaroCancelarNfse " + VERSAO);

            nfse_sigiss2.CancelarNfseEnvio envioConvertido = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            //Assina e serializa envio lote
            Stream xmlEnvio = new MemoryStream(512000);
            XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_sigiss2.CancelarNfseEnvio));
            serializerEnvio.Serialize(xmlEnvio, envioConvertido);
            xmlEnvio.Seek(0, SeekOrigin.Begin);
            Byte[] dataEnvio = new Byte[xmlEnvio.Length];
            xmlEnvio.Read(dataEnvio, 0, (int)xmlEnvio.Length);
            String result;
            result = System.Text.Encoding.UTF8.GetString(dataEnvio);
            Log.WriteLine("ENVIO convertido\r\n" + result);

            var xmlDocEnvio = new System.Xml.XmlDocument();
            xmlDocEnvio.LoadXml(result);
            if (certificado != null)
            {
                // result is refreshed from the DOM only when a signature was added; without a
                // certificate the serialized text is sent as it is.
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmlDocEnvio);
                result = xmlDocEnvio.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + result);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_sigiss2.xsd", xmlDocEnvio);

            // The CNPJ inside IdentificacaoNfse is used for the Timeout lookup. CancelaNota is the
            // operation name and the prefix of the CancelaNotaResult element the parser looks for.
            string respfinal = Transmite(url, certificado, "CancelaNota", result, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            Log.WriteLine("RESPOSTA\r\n" + respfinal);
            resposta = ConverteCancelarNfseResposta(respfinal, envio);
        }

        /// <summary>
        /// Maps the common batch to the nfse_sigiss2 types field by field. Preconditions:
        /// QuantidadeRps must not exceed the length of the source ListaRps, and each RPS needs Rps,
        /// IdentificacaoRps, Servico, Valores and Prestador with CpfCnpj. A null ItemListaServico
        /// or an unlisted code throws. Optional parts (RpsSubstituido, Tomador and its sub-parts)
        /// are copied only when present.
        /// </summary>
        public nfse_sigiss2.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(
                                                    BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_sigiss2.EnviarLoteRpsEnvio dest = new nfse_sigiss2.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_sigiss2.tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            // Fixed at 2.03, the same version declared in CABECALHO, whatever the source batch
            // holds.
            dest.LoteRps.versao = "2.03";
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_sigiss2.tcCpfCnpj();
            // Only Cnpj maps to Cnpj; every other source choice value becomes Cpf.
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                                                    ? nfse_sigiss2.ItemChoiceType.Cnpj
                                                    : nfse_sigiss2.ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            // The array is sized from QuantidadeRps, not from the source list. A count of 3 with 5
            // source RPS sends only the first 3, and a count of 5 with 3 source RPS throws at
            // index 3.
            dest.LoteRps.ListaRps = new nfse_sigiss2.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_sigiss2.tcDeclaracaoPrestacaoServico();

                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_sigiss2.tcInfDeclaracaoPrestacaoServico();

                nfse_sigiss2.tcInfDeclaracaoPrestacaoServico dpsDest = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico dpsOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                // InfRps
                dpsDest.Rps = new nfse_sigiss2.tcInfRps();
                nfse_sigiss2.tcInfRps rpsDest = dpsDest.Rps;
                nfsetipos.tcInfRps rpsOrig = dpsOrig.Rps;

                // Competencia
                dpsDest.Competencia = dpsOrig.Competencia;

                // TcDadosServico
                dpsDest.Servico = new nfse_sigiss2.tcDadosServico();
                nfse_sigiss2.tcDadosServico ServDest = dpsDest.Servico;
                nfsetipos.tcDadosServico ServOrig = dpsOrig.Servico;

                rpsDest.Id = rpsOrig.Id;
                // IdentificacaoRps
                rpsDest.IdentificacaoRps = new nfse_sigiss2.tcIdentificacaoRps();
                rpsDest.IdentificacaoRps.Numero = rpsOrig.IdentificacaoRps.Numero;
                rpsDest.IdentificacaoRps.Serie = rpsOrig.IdentificacaoRps.Serie;
                rpsDest.IdentificacaoRps.Tipo = rpsOrig.IdentificacaoRps.Tipo;
                rpsDest.DataEmissao = rpsOrig.DataEmissao;
                rpsDest.Status = rpsOrig.Status;
                if (rpsOrig.RpsSubstituido != null)
                {
                    rpsDest.RpsSubstituido = new nfse_sigiss2.tcIdentificacaoRps();
                    rpsDest.RpsSubstituido.Numero = rpsOrig.RpsSubstituido.Numero;
                    rpsDest.RpsSubstituido.Serie = rpsOrig.RpsSubstituido.Serie;
                    rpsDest.RpsSubstituido.Tipo = rpsOrig.RpsSubstituido.Tipo;
                }

                // Each *Specified flag is copied along with its value. XmlSerializer writes an
                // optional value-type element only when its Specified flag is true, so copying the
                // value without the flag would drop it from the XML.
                dpsDest.RegimeEspecialTributacaoSpecified = dpsOrig.RegimeEspecialTributacaoSpecified;
                dpsDest.RegimeEspecialTributacao = dpsOrig.RegimeEspecialTributacao;
                dpsDest.OptanteSimplesNacional = dpsOrig.OptanteSimplesNacional;
                dpsDest.IncentivoFiscal = dpsOrig.IncentivoFiscal;

                ServDest.Valores = new nfse_sigiss2.tcValoresDeclaracaoServico();
                nfse_sigiss2.tcValoresDeclaracaoServico ValoresDest = ServDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico ValoresOrig = ServOrig.Valores;
                // Valores
                ValoresDest.ValorServicos = ValoresOrig.ValorServicos;
                ValoresDest.ValorDeducoesSpecified = ValoresOrig.ValorDeducoesSpecified;
                ValoresDest.ValorDeducoes = ValoresOrig.ValorDeducoes;
                ValoresDest.ValorPisSpecified = ValoresOrig.ValorPisSpecified;
                ValoresDest.ValorPis = ValoresOrig.ValorPis;
                ValoresDest.ValorCofinsSpecified = ValoresOrig.ValorCofinsSpecified;
                ValoresDest.ValorCofins = ValoresOrig.ValorCofins;
                ValoresDest.ValorInssSpecified = ValoresOrig.ValorInssSpecified;
                ValoresDest.ValorInss = ValoresOrig.ValorInss;
                ValoresDest.ValorIrSpecified = ValoresOrig.ValorIrSpecified;
                ValoresDest.ValorIr = ValoresOrig.ValorIr;
                ValoresDest.ValorCsllSpecified = ValoresOrig.ValorCsllSpecified;
                ValoresDest.ValorCsll = ValoresOrig.ValorCsll;
                ValoresDest.OutrasRetencoesSpecified = ValoresOrig.OutrasRetencoesSpecified;
                ValoresDest.OutrasRetencoes = ValoresOrig.OutrasRetencoes;
                ValoresDest.ValorIssSpecified = ValoresOrig.ValorIssSpecified;
                ValoresDest.ValorIss = ValoresOrig.ValorIss;
                ValoresDest.AliquotaSpecified = ValoresOrig.AliquotaSpecified;
                // Rounds the rate to two decimals by formatting and parsing it back. For example,
                // 3.456 becomes "3.46" and then 3.46, and 5 becomes 5.00. Both steps use the
                // current culture, so the decimal separator written is the one read back.
                ValoresDest.Aliquota = Decimal.Parse((ValoresOrig.Aliquota).ToString("########0.00"));
                ValoresDest.DescontoIncondicionadoSpecified = ValoresOrig.DescontoIncondicionadoSpecified;
                ValoresDest.DescontoIncondicionado = ValoresOrig.DescontoIncondicionado;
                ValoresDest.DescontoCondicionadoSpecified = ValoresOrig.DescontoCondicionadoSpecified;
                ValoresDest.DescontoCondicionado = ValoresOrig.DescontoCondicionado;

                ServDest.IssRetido = ServOrig.IssRetido;
                ServDest.ResponsavelRetencaoSpecified = ServOrig.ResponsavelRetencaoSpecified;
                ServDest.ResponsavelRetencao = ServOrig.ResponsavelRetencao;
                // Converts the code text to the schema enum. "1401" and "14.01" both give
                // Item1401, while a code missing from the switch throws ArgumentException out of
                // BeltaroEnviarLoteRps.
                ServDest.ItemListaServico = RetornaItemListaServico(ServOrig.ItemListaServico);
                ServDest.CodigoCnaeSpecified = ServOrig.CodigoCnaeSpecified;
                ServDest.CodigoCnae = ServOrig.CodigoCnae;
                ServDest.CodigoTributacaoMunicipio = ServOrig.CodigoTributacaoMunicipio;
                ServDest.Discriminacao = ServOrig.Discriminacao;
                ServDest.CodigoMunicipio = ServOrig.CodigoMunicipio;

                ServDest.CodigoPais = ServOrig.CodigoPais;
                ServDest.ExigibilidadeISS = ServOrig.ExigibilidadeISS;
                // Cleared first so the element is left out of the XML unless the next condition
                // sets it.
                ServDest.MunicipioIncidenciaSpecified = false;

                // Only ExigibilidadeISS 1, 6 or 7 sends MunicipioIncidencia, filled with the
                // service's own CodigoMunicipio; any other value, such as 2, omits the element.
                if (ServOrig.ExigibilidadeISS == 1 ||
                    ServOrig.ExigibilidadeISS == 6 ||
                    ServOrig.ExigibilidadeISS == 7)
                {
                    ServDest.MunicipioIncidenciaSpecified = true;
                    ServDest.MunicipioIncidencia = ServOrig.CodigoMunicipio;
                }

                ServDest.NumeroProcesso = ServOrig.NumeroProcesso;

                // Prestador
                dpsDest.Prestador = new nfse_sigiss2.tcIdentificacaoPrestador();
                dpsDest.Prestador.CpfCnpj = new nfse_sigiss2.tcCpfCnpj();
                dpsDest.Prestador.CpfCnpj.ItemElementName = (dpsOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                                                                ? nfse_sigiss2.ItemChoiceType.Cnpj
                                                                : nfse_sigiss2.ItemChoiceType.Cpf;
                // The prestador number and municipal registration come from the batch header, not
                // from the RPS's own Prestador. Only the Cnpj or Cpf choice is taken from the RPS.
                dpsDest.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                dpsDest.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

                // Tomador
                if (dpsOrig.Tomador != null)
                {
                    // Tomador and each of its parts (identification, document number, address,
                    // contact) are created only when present in the source, so absent parts are
                    // left out of the XML.
                    dpsDest.Tomador = new nfse_sigiss2.tcDadosTomador();
                    var tomadorDest = dpsDest.Tomador;
                    var tomadorOrig = dpsOrig.Tomador;

                    if (tomadorOrig.IdentificacaoTomador != null)
                    {
                        tomadorDest.IdentificacaoTomador = new nfse_sigiss2.tcIdentificacaoTomador();

                        if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_sigiss2.tcCpfCnpj();
                            tomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName = (tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                                                                                            ? nfse_sigiss2.ItemChoiceType.Cnpj
                                                                                            : nfse_sigiss2.ItemChoiceType.Cpf;
                            tomadorDest.IdentificacaoTomador.CpfCnpj.Item = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        tomadorDest.IdentificacaoTomador.InscricaoMunicipal = tomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    tomadorDest.RazaoSocial = tomadorOrig.RazaoSocial;

                    // For ExigibilidadeISS 4, the service country comes from
                    // ComplementoServicos[i] when that is set, replacing the one copied above.
                    // This runs only inside the Tomador branch, so without a Tomador the override
                    // is skipped; with one, ComplementoServicos needs an entry at index i.
                    if (ServOrig.ExigibilidadeISS == 4)
                    {
                        if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                            ServDest.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                    }

                    if (tomadorOrig.Endereco != null)
                    {
                        tomadorDest.Endereco = new nfse_sigiss2.tcEndereco();
                        tomadorDest.Endereco.Endereco = tomadorOrig.Endereco.Endereco;
                        tomadorDest.Endereco.Numero = tomadorOrig.Endereco.Numero;
                        tomadorDest.Endereco.Complemento = tomadorOrig.Endereco.Complemento;
                        tomadorDest.Endereco.Bairro = tomadorOrig.Endereco.Bairro;
                        tomadorDest.Endereco.CodigoMunicipioSpecified = tomadorOrig.Endereco.CodigoMunicipioSpecified;
                        tomadorDest.Endereco.CodigoMunicipio = tomadorOrig.Endereco.CodigoMunicipio;
                        // selecionaUF falls back to DF for an unknown code, and the next line
                        // marks Uf as present only when the mapped enum name equals the input.
                        // "SP" gives SP and true; "sp" gives DF and false, so no Uf element is
                        // written rather than DF.
                        tomadorDest.Endereco.Uf = selecionaUF(tomadorOrig.Endereco.Uf);
                        tomadorDest.Endereco.UfSpecified = (tomadorDest.Endereco.Uf.ToString() == tomadorOrig.Endereco.Uf);

                        // The tomador's address country is copied only when the service country is
                        // set and, after trimming, is anything other than 1058. Otherwise the
                        // address carries no CodigoPais.
                        if (ServDest.CodigoPais != null && ServDest.CodigoPais.Trim() != "1058")
                                tomadorDest.Endereco.CodigoPais = tomadorOrig.Endereco.CodigoPais.ToString();

                        tomadorDest.Endereco.Cep = tomadorOrig.Endereco.Cep;
                    }

                    if (tomadorOrig.Contato != null)
                    {
                        tomadorDest.Contato = new nfse_sigiss2.tcContato();
                        tomadorDest.Contato.Telefone = tomadorOrig.Contato.Telefone;
                        tomadorDest.Contato.Email = tomadorOrig.Contato.Email;
                    }
                }

                // No intermediary is sent, whatever the source RPS contains.
                dpsDest.Intermediario = null;
            }

            return dest;
        }

        /// <summary>
        /// Maps a deserialized batch reply item by item between the two ItemsChoiceType3 enums,
        /// keeping positions aligned. A Protocolo item also stores its text in the protocolo field.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(
                                                    nfse_sigiss2.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            // Items and ItemsElementName are parallel arrays of the same length. A kind not
            // handled below leaves Items null at that position, with ItemsElementName at its enum
            // default.
            dest.Items = new Object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];

            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_sigiss2.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_sigiss2.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_sigiss2.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    protocolo = orig.Items[i].ToString();
                }
                else if (orig.ItemsElementName[i] == nfse_sigiss2.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    // A fresh common list is created first and then filled, because
                    // ConverteListaMensagemRetorno writes into an existing destination object.
                    ConverteListaMensagemRetorno((nfse_sigiss2.ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }

            return dest;
        }

        /// <summary>
        /// Copies the prestador and protocol for a batch status query. Only CpfCnpj.Item is set, so
        /// ItemElementName keeps the default value of its enum type.
        /// </summary>
        public nfse_sigiss2.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_sigiss2.ConsultarLoteRpsEnvio dest = new nfse_sigiss2.ConsultarLoteRpsEnvio();

            dest.Prestador = new nfse_sigiss2.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_sigiss2.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;

            return dest;
        }

        /// <summary>
        /// Builds the query by RPS: the prestador plus the number, series and type of the RPS. As
        /// in the other query converters, ItemElementName is left at its enum default.
        /// </summary>
        public nfse_sigiss2.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(
                                            nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_sigiss2.ConsultarNfseRpsEnvio dest = new nfse_sigiss2.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_sigiss2.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_sigiss2.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_sigiss2.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Converts a deserialized query-by-RPS reply. The type checks are exact GetType
        /// comparisons, so a subclass would match neither. On success, dest.Item is set to the
        /// single converted CompNfse itself, not to an array.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(
                                            nfse_sigiss2.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_sigiss2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_sigiss2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_sigiss2.tcCompNfse))
            {
                nfsetipos.tcCompNfse[] compNfsed = new nfsetipos.tcCompNfse[1];
                compNfsed[0] = new nfsetipos.tcCompNfse();
                compNfsed[0].Nfse = new nfsetipos.tcNfse();
                compNfsed[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_sigiss2.tcInfNfse nfseOrig = ((nfse_sigiss2.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = compNfsed[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);

                dest.Item = compNfsed[0];
            }

            return dest;
        }

        /// <summary>
        /// Builds the range query. The configurator value under formataNumero for the prestador
        /// CNPJ decides whether the range numbers are sent as given or with their first four
        /// characters removed. Pagina is copied unchanged.
        /// </summary>
        public nfse_sigiss2.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(
                                                        nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_sigiss2.ConsultarNfseFaixaEnvio dest = new nfse_sigiss2.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_sigiss2.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_sigiss2.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_sigiss2.ConsultarNfseFaixaEnvioFaixa();
            string NumeroNfseInicial = "";
            string NumeroNfseFinal = "";

            // Only the text "nao", compared after Trim and ToLower, keeps the numbers as given.
            // Any other configured value strips the prefix.
            if(Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.Prestador.CpfCnpj.Item, "formataNumero").Trim().ToLower().Equals("nao")){
                
                NumeroNfseInicial = orig.Faixa.NumeroNfseInicial;
                NumeroNfseFinal = orig.Faixa.NumeroNfseFinal;
            }
            else{
                // Substring(4) drops the first four characters, so a 15-character number keeps its
                // last 11. A number shorter than four characters throws
                // ArgumentOutOfRangeException.
                NumeroNfseInicial = orig.Faixa.NumeroNfseInicial.Substring(4);
                NumeroNfseFinal = orig.Faixa.NumeroNfseFinal.Substring(4);
            }

            dest.Faixa.NumeroNfseInicial = NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = NumeroNfseFinal;
            dest.Pagina = orig.Pagina;

            return dest;
        }

        /// <summary>
        /// Converts a deserialized range reply. Messages are copied through
        /// ConverteListaMensagemRetorno; for a list, only the first CompNfse is converted, with
        /// Nfse.versao fixed at 2.00.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(
                                                        nfse_sigiss2.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_sigiss2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_sigiss2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_sigiss2.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();

                nfsetipos.tcCompNfse[] compNfsed = new nfsetipos.tcCompNfse[1];
                compNfsed[0] = new nfsetipos.tcCompNfse();

                nfse_sigiss2.ConsultarNfseFaixaRespostaListaNfse lista = (nfse_sigiss2.ConsultarNfseFaixaRespostaListaNfse)orig.Item;

                // Nfse
                compNfsed[0].Nfse = new nfsetipos.tcNfse();
                compNfsed[0].Nfse.versao = "2.00";

                // InfNfse
                compNfsed[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_sigiss2.tcInfNfse nfseOrig = lista.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = compNfsed[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);

                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = compNfsed;
            }

            return dest;
        }

        /// <summary>
        /// Copies one NFS-e from the service types to the common types. OutrasInformacoes,
        /// Intermediario and ConstrucaoCivil are always null in the result, and RPS Status is
        /// always 1. PrestadorServico must be present, since its Endereco is read without a null
        /// check.
        /// </summary>
        private void ConverteNfse(
                        nfse_sigiss2.tcInfNfse nfseOrig,
                        nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;

            nfseDest.OutrasInformacoes = null;

            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }

            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                // Uf is an enum in the service type and a string in the common type, so the enum
                // member name becomes the text.
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf.ToString();
                // The country code text becomes a short. A null string gives 0, non-digits throw
                // FormatException, and values above 32767 throw OverflowException.
                nfseDest.EnderecoPrestadorServico.CodigoPais = Convert.ToInt16(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf.ToString();
            }

            // DPS
            if (nfseOrig.DeclaracaoPrestacaoServico != null)
            {
                nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
                nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

                nfsetipos.tcInfDeclaracaoPrestacaoServico infDPSDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
                nfse_sigiss2.tcInfDeclaracaoPrestacaoServico infDPSOrig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

                // InfRps
                infDPSDest.Rps = new nfsetipos.tcInfRps();
                infDPSDest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                infDPSDest.Rps.IdentificacaoRps.Numero = infDPSOrig.Rps.IdentificacaoRps.Numero;
                infDPSDest.Rps.IdentificacaoRps.Serie = infDPSOrig.Rps.IdentificacaoRps.Serie;
                infDPSDest.Rps.IdentificacaoRps.Tipo = infDPSOrig.Rps.IdentificacaoRps.Tipo;
                infDPSDest.Rps.DataEmissao = infDPSOrig.Rps.DataEmissao;

                // Status is set to 1 whatever the source RPS status is.
                infDPSDest.Rps.Status = 1;
                if (infDPSOrig.Rps.RpsSubstituido != null)
                {
                    infDPSDest.Rps.RpsSubstituido = new nfsetipos.tcIdentificacaoRps();
                    infDPSDest.Rps.RpsSubstituido.Numero = infDPSOrig.Rps.RpsSubstituido.Numero;
                    infDPSDest.Rps.RpsSubstituido.Serie = infDPSOrig.Rps.RpsSubstituido.Serie;
                    infDPSDest.Rps.RpsSubstituido.Tipo = infDPSOrig.Rps.RpsSubstituido.Tipo;
                }

                infDPSDest.Competencia = infDPSOrig.Competencia;

                // Servico and its Valores are converted only when present. Within Servico,
                // ItemListaServico is always reformatted from its enum name.
                if (infDPSOrig.Servico != null)
                {
                    infDPSDest.Servico = new nfsetipos.tcDadosServico();
                    nfse_sigiss2.tcDadosServico DadosOrig = infDPSOrig.Servico;
                    nfsetipos.tcDadosServico DadosDest = infDPSDest.Servico;

                    if (DadosOrig.Valores != null)
                    {
                        infDPSDest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();

                        nfse_sigiss2.tcValoresDeclaracaoServico ValoresOrig = DadosOrig.Valores;
                        nfsetipos.tcValoresDeclaracaoServico ValoresDest = DadosDest.Valores;

                        ValoresDest.ValorServicos = ValoresOrig.ValorServicos;
                        ValoresDest.ValorDeducoesSpecified = ValoresOrig.ValorDeducoesSpecified;
                        ValoresDest.ValorDeducoes = ValoresOrig.ValorDeducoes;
                        ValoresDest.ValorPisSpecified = ValoresOrig.ValorPisSpecified;
                        ValoresDest.ValorPis = ValoresOrig.ValorPis;
                        ValoresDest.ValorCofinsSpecified = ValoresOrig.ValorCofinsSpecified;
                        ValoresDest.ValorCofins = ValoresOrig.ValorCofins;
                        ValoresDest.ValorInssSpecified = ValoresOrig.ValorInssSpecified;
                        ValoresDest.ValorInss = ValoresOrig.ValorInss;
                        ValoresDest.ValorIrSpecified = ValoresOrig.ValorIrSpecified;
                        ValoresDest.ValorIr = ValoresOrig.ValorIr;
                        ValoresDest.ValorCsllSpecified = ValoresOrig.ValorCsllSpecified;
                        ValoresDest.ValorCsll = ValoresOrig.ValorCsll;
                        ValoresDest.OutrasRetencoesSpecified = ValoresOrig.OutrasRetencoesSpecified;
                        ValoresDest.OutrasRetencoes = ValoresOrig.OutrasRetencoes;
                        ValoresDest.ValorIssSpecified = ValoresOrig.ValorIssSpecified;
                        ValoresDest.ValorIss = ValoresOrig.ValorIss;
                        ValoresDest.AliquotaSpecified = ValoresOrig.AliquotaSpecified;
                        ValoresDest.Aliquota = ValoresOrig.Aliquota;
                        ValoresDest.DescontoIncondicionadoSpecified = ValoresOrig.DescontoIncondicionadoSpecified;
                        ValoresDest.DescontoIncondicionado = ValoresOrig.DescontoIncondicionado;
                        ValoresDest.DescontoCondicionadoSpecified = ValoresOrig.DescontoCondicionadoSpecified;
                        ValoresDest.DescontoCondicionado = ValoresOrig.DescontoCondicionado;
                    }
                    DadosDest.IssRetido = DadosOrig.IssRetido;
                    DadosDest.ResponsavelRetencaoSpecified = DadosOrig.ResponsavelRetencaoSpecified;
                    DadosDest.ResponsavelRetencao = DadosOrig.ResponsavelRetencao;
                    // Reverses RetornaItemListaServico. The enum name "Item1401" loses its first
                    // four characters to give "1401", then gets a dot at index 2, giving "14.01".
                    DadosDest.ItemListaServico = DadosOrig.ItemListaServico.ToString().Substring(4).Insert(2, ".");
                    DadosDest.CodigoCnaeSpecified = DadosOrig.CodigoCnaeSpecified;
                    DadosDest.CodigoCnae = DadosOrig.CodigoCnae;
                    DadosDest.CodigoTributacaoMunicipio = DadosOrig.CodigoTributacaoMunicipio;
                    DadosDest.Discriminacao = DadosOrig.Discriminacao;
                    DadosDest.CodigoMunicipio = DadosOrig.CodigoMunicipio;
                    DadosDest.CodigoPais = DadosOrig.CodigoPais;
                    DadosDest.ExigibilidadeISS = DadosOrig.ExigibilidadeISS;
                    DadosDest.MunicipioIncidenciaSpecified = DadosOrig.MunicipioIncidenciaSpecified;
                    DadosDest.MunicipioIncidencia = DadosOrig.MunicipioIncidencia;
                    DadosDest.NumeroProcesso = DadosOrig.NumeroProcesso;
                }

                if (infDPSOrig.Prestador != null)
                {
                    infDPSDest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                    infDPSDest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // The prestador document is always labelled Cnpj here, whatever choice the
                    // source held; the tomador below keeps its Cnpj or Cpf choice.
                    infDPSDest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                    infDPSDest.Prestador.CpfCnpj.Item = infDPSOrig.Prestador.CpfCnpj.Item;
                    infDPSDest.Prestador.InscricaoMunicipal = infDPSOrig.Prestador.InscricaoMunicipal;
                }

                if (infDPSOrig.Tomador != null)
                {
                    infDPSDest.Tomador = new nfsetipos.tcDadosTomador();
                    if (infDPSOrig.Tomador.IdentificacaoTomador != null)
                    {
                        infDPSDest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                        infDPSDest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                        // Requires CpfCnpj inside IdentificacaoTomador, since its ItemElementName
                        // is read without a null check.
                        infDPSDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (infDPSOrig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_sigiss2.ItemChoiceType.Cnpj)
                                                                                            ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                        infDPSDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = infDPSOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                        infDPSDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = infDPSOrig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    infDPSDest.Tomador.RazaoSocial = infDPSOrig.Tomador.RazaoSocial;

                    if (infDPSOrig.Tomador.Endereco != null)
                    {
                        infDPSDest.Tomador.Endereco = new nfsetipos.tcEndereco();
                        infDPSDest.Tomador.Endereco.Endereco = infDPSOrig.Tomador.Endereco.Endereco;
                        infDPSDest.Tomador.Endereco.Numero = infDPSOrig.Tomador.Endereco.Numero;
                        infDPSDest.Tomador.Endereco.Complemento = infDPSOrig.Tomador.Endereco.Complemento;
                        infDPSDest.Tomador.Endereco.Bairro = infDPSOrig.Tomador.Endereco.Bairro;
                        infDPSDest.Tomador.Endereco.CodigoMunicipioSpecified = infDPSOrig.Tomador.Endereco.CodigoMunicipioSpecified;
                        infDPSDest.Tomador.Endereco.CodigoMunicipio = infDPSOrig.Tomador.Endereco.CodigoMunicipio;
                        // Uf is written only when the source flagged it as specified; otherwise it
                        // stays null, in line with the UfSpecified logic used when sending.
                        infDPSDest.Tomador.Endereco.Uf = infDPSOrig.Tomador.Endereco.UfSpecified ? infDPSOrig.Tomador.Endereco.Uf.ToString() : null;
                        infDPSDest.Tomador.Endereco.CodigoPais = Convert.ToInt16(infDPSOrig.Tomador.Endereco.CodigoPais);
                        infDPSDest.Tomador.Endereco.Cep = infDPSOrig.Tomador.Endereco.Cep;
                    }

                    if (infDPSOrig.Tomador.Contato != null)
                    {
                        infDPSDest.Tomador.Contato = new nfsetipos.tcContato();
                        infDPSDest.Tomador.Contato.Email = infDPSOrig.Tomador.Contato.Email;
                        infDPSDest.Tomador.Contato.Telefone = infDPSOrig.Tomador.Contato.Telefone;
                    }
                }

                infDPSDest.Intermediario = null;
                infDPSDest.ConstrucaoCivil = null;

                infDPSDest.RegimeEspecialTributacaoSpecified = infDPSOrig.RegimeEspecialTributacaoSpecified;
                infDPSDest.RegimeEspecialTributacao = infDPSOrig.RegimeEspecialTributacao;
                infDPSDest.OptanteSimplesNacional = infDPSOrig.OptanteSimplesNacional;
                infDPSDest.IncentivoFiscal = infDPSOrig.IncentivoFiscal;
            }
        }

        /// <summary>
        /// Builds the cancellation request. The NFS-e number follows the same formataNumero rule as
        /// the range query, keyed by the CNPJ inside IdentificacaoNfse. CodigoCancelamento is
        /// always marked as specified, so it is always serialized.
        /// </summary>
        public nfse_sigiss2.CancelarNfseEnvio ConverteCancelarNfseEnvio(
                                                    nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_sigiss2.CancelarNfseEnvio dest = new nfse_sigiss2.CancelarNfseEnvio();

            dest.Pedido = new nfse_sigiss2.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_sigiss2.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_sigiss2.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_sigiss2.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

            string NumeroNfse = "";

            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "formataNumero").Trim().ToLower().Equals("nao"))
            {
                NumeroNfse = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            }
            else
            {
                // Same four-character removal as in ConverteConsultarNfseEnvio: a 15-character
                // number is sent as its last 11 characters.
                NumeroNfse = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(4);
            }

            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = NumeroNfse;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento;

            return dest;
        }

        /// <summary>
        /// Converts a deserialized cancellation reply. On success, the common Item becomes a
        /// one-element array holding the confirmation, with versao 2.00, the document labelled Cnpj
        /// and CodigoCancelamento marked as specified.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(
                                            nfse_sigiss2.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_sigiss2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_sigiss2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_sigiss2.tcCancelamentoNfse))
            {
                nfsetipos.tcCancelamentoNfse[] cancel = new nfsetipos.tcCancelamentoNfse[1];
                cancel[0] = new nfsetipos.tcCancelamentoNfse();
                cancel[0].versao = "2.00";

                nfsetipos.tcConfirmacaoCancelamento confirmacao = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_sigiss2.tcConfirmacaoCancelamento ConfirmacaoOrig = ((nfse_sigiss2.tcCancelamentoNfse)orig.Item).Confirmacao;
                confirmacao.Pedido = new nfsetipos.tcPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento.Id = ConfirmacaoOrig.Pedido.InfPedidoCancelamento.Id;
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConfirmacaoOrig.Pedido.InfPedidoCancelamento.CodigoCancelamento;
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = ConfirmacaoOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = ConfirmacaoOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = ConfirmacaoOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = ConfirmacaoOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                confirmacao.DataHora = ConfirmacaoOrig.DataHora;

                cancel[0].Confirmacao = confirmacao;
                dest.Item = cancel;
            }

            return dest;
        }
        #region Conversões genérica

        #region Lista Mensagem Retorno

        /// <summary>
        /// Copies Codigo, Mensagem and Correcao of each message. A null or empty source list
        /// returns at once and leaves dest.MensagemRetorno as it was, so the caller ends up with a
        /// list object with no messages.
        /// </summary>
        private void ConverteListaMensagemRetorno(
                                        nfse_sigiss2.ListaMensagemRetorno orig,
                                        nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Batch variant: each message also carries the RPS it refers to, which must be present. No
        /// Correcao is copied.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(
                                       nfse_sigiss2.ListaMensagemRetornoLote orig,
                                       nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();

                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        #endregion Lista Mensagem Retorno

        /// <summary>
        /// Converts a deserialized batch status reply, copying Situacao first. The message-list
        /// check stands alone, while the batch-message and NFS-e-list checks form an if/else-if;
        /// any given Item type matches only one of them. Only the first CompNfse of a list is
        /// converted.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(
                                                         nfse_sigiss2.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            dest.Situacao = orig.Situacao;

            if (orig.Item.GetType() == typeof(nfse_sigiss2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_sigiss2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_sigiss2.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_sigiss2.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_sigiss2.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();

                nfsetipos.tcCompNfse[] compNfsed = new nfsetipos.tcCompNfse[1];
                compNfsed[0] = new nfsetipos.tcCompNfse();

                nfse_sigiss2.ConsultarLoteRpsRespostaListaNfse lista = (nfse_sigiss2.ConsultarLoteRpsRespostaListaNfse)orig.Item;

                // Nfse
                compNfsed[0].Nfse = new nfsetipos.tcNfse();
                compNfsed[0].Nfse.versao = "2.00";

                // InfNfse
                compNfsed[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_sigiss2.tcInfNfse nfseOrig = lista.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = compNfsed[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);

                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = compNfsed;
            }

            return dest;
        }

        /// <summary>
        /// Maps a service-item code to the schema enum. A four-character code without a dot gets
        /// one inserted, and dotted codes go straight to the switch. Anything else, including codes
        /// absent from the switch such as 03.01 or 07.14, throws ArgumentException.
        /// </summary>
        public nfse_sigiss2.tsItemListaServico RetornaItemListaServico(String item)
        {
            // "1401" becomes "14.01" (first two characters, a dot, last two). A three-character
            // "101" or a five-character "01010" is left unchanged and falls to the default case.
            if (!item.Contains(".") && item.Length == 4)
            {
                item = item.Substring(0, 2) + "." + item.Substring(item.Length - 2, 2);
            }

            switch (item)
            {
                case "01.01": return nfse_sigiss2.tsItemListaServico.Item0101;
                case "01.02": return nfse_sigiss2.tsItemListaServico.Item0102;
                case "01.03": return nfse_sigiss2.tsItemListaServico.Item0103;
                case "01.04": return nfse_sigiss2.tsItemListaServico.Item0104;
                case "01.05": return nfse_sigiss2.tsItemListaServico.Item0105;
                case "01.06": return nfse_sigiss2.tsItemListaServico.Item0106;
                case "01.07": return nfse_sigiss2.tsItemListaServico.Item0107;
                case "01.08": return nfse_sigiss2.tsItemListaServico.Item0108;
                case "02.01": return nfse_sigiss2.tsItemListaServico.Item0201;
                case "03.02": return nfse_sigiss2.tsItemListaServico.Item0302;
                case "03.03": return nfse_sigiss2.tsItemListaServico.Item0303;
                case "03.04": return nfse_sigiss2.tsItemListaServico.Item0304;
                case "03.05": return nfse_sigiss2.tsItemListaServico.Item0305;
                case "04.01": return nfse_sigiss2.tsItemListaServico.Item0401;
                case "04.02": return nfse_sigiss2.tsItemListaServico.Item0402;
                case "04.03": return nfse_sigiss2.tsItemListaServico.Item0403;
                case "04.04": return nfse_sigiss2.tsItemListaServico.Item0404;
                case "04.05": return nfse_sigiss2.tsItemListaServico.Item0405;
                case "04.06": return nfse_sigiss2.tsItemListaServico.Item0406;
                case "04.07": return nfse_sigiss2.tsItemListaServico.Item0407;
                case "04.08": return nfse_sigiss2.tsItemListaServico.Item0408;
                case "04.09": return nfse_sigiss2.tsItemListaServico.Item0409;
                case "04.10": return nfse_sigiss2.tsItemListaServico.Item0410;
                case "04.11": return nfse_sigiss2.tsItemListaServico.Item0411;
                case "04.12": return nfse_sigiss2.tsItemListaServico.Item0412;
                case "04.13": return nfse_sigiss2.tsItemListaServico.Item0413;
                case "04.14": return nfse_sigiss2.tsItemListaServico.Item0414;
                case "04.15": return nfse_sigiss2.tsItemListaServico.Item0415;
                case "04.16": return nfse_sigiss2.tsItemListaServico.Item0416;
                case "04.17": return nfse_sigiss2.tsItemListaServico.Item0417;
                case "04.18": return nfse_sigiss2.tsItemListaServico.Item0418;
                case "04.19": return nfse_sigiss2.tsItemListaServico.Item0419;
                case "04.20": return nfse_sigiss2.tsItemListaServico.Item0420;
                case "04.21": return nfse_sigiss2.tsItemListaServico.Item0421;
                case "04.22": return nfse_sigiss2.tsItemListaServico.Item0422;
                case "04.23": return nfse_sigiss2.tsItemListaServico.Item0423;
                case "05.01": return nfse_sigiss2.tsItemListaServico.Item0501;
                case "05.02": return nfse_sigiss2.tsItemListaServico.Item0502;
                case "05.03": return nfse_sigiss2.tsItemListaServico.Item0503;
                case "05.04": return nfse_sigiss2.tsItemListaServico.Item0504;
                case "05.05": return nfse_sigiss2.tsItemListaServico.Item0505;
                case "05.06": return nfse_sigiss2.tsItemListaServico.Item0506;
                case "05.07": return nfse_sigiss2.tsItemListaServico.Item0507;
                case "05.08": return nfse_sigiss2.tsItemListaServico.Item0508;
                case "05.09": return nfse_sigiss2.tsItemListaServico.Item0509;
                case "06.01": return nfse_sigiss2.tsItemListaServico.Item0601;
                case "06.02": return nfse_sigiss2.tsItemListaServico.Item0602;
                case "06.03": return nfse_sigiss2.tsItemListaServico.Item0603;
                case "06.04": return nfse_sigiss2.tsItemListaServico.Item0604;
                case "06.05": return nfse_sigiss2.tsItemListaServico.Item0605;
                case "07.01": return nfse_sigiss2.tsItemListaServico.Item0701;
                case "07.02": return nfse_sigiss2.tsItemListaServico.Item0702;
                case "07.03": return nfse_sigiss2.tsItemListaServico.Item0703;
                case "07.04": return nfse_sigiss2.tsItemListaServico.Item0704;
                case "07.05": return nfse_sigiss2.tsItemListaServico.Item0705;
                case "07.06": return nfse_sigiss2.tsItemListaServico.Item0706;
                case "07.07": return nfse_sigiss2.tsItemListaServico.Item0707;
                case "07.08": return nfse_sigiss2.tsItemListaServico.Item0708;
                case "07.09": return nfse_sigiss2.tsItemListaServico.Item0709;
                case "07.10": return nfse_sigiss2.tsItemListaServico.Item0710;
                case "07.11": return nfse_sigiss2.tsItemListaServico.Item0711;
                case "07.12": return nfse_sigiss2.tsItemListaServico.Item0712;
                case "07.13": return nfse_sigiss2.tsItemListaServico.Item0713;
                case "07.16": return nfse_sigiss2.tsItemListaServico.Item0716;
                case "07.17": return nfse_sigiss2.tsItemListaServico.Item0717;
                case "07.18": return nfse_sigiss2.tsItemListaServico.Item0718;
                case "07.19": return nfse_sigiss2.tsItemListaServico.Item0719;
                case "07.20": return nfse_sigiss2.tsItemListaServico.Item0720;
                case "07.21": return nfse_sigiss2.tsItemListaServico.Item0721;
                case "07.22": return nfse_sigiss2.tsItemListaServico.Item0722;
                case "08.01": return nfse_sigiss2.tsItemListaServico.Item0801;
                case "08.02": return nfse_sigiss2.tsItemListaServico.Item0802;
                case "09.01": return nfse_sigiss2.tsItemListaServico.Item0901;
                case "09.02": return nfse_sigiss2.tsItemListaServico.Item0902;
                case "09.03": return nfse_sigiss2.tsItemListaServico.Item0903;
                case "10.01": return nfse_sigiss2.tsItemListaServico.Item1001;
                case "10.02": return nfse_sigiss2.tsItemListaServico.Item1002;
                case "10.03": return nfse_sigiss2.tsItemListaServico.Item1003;
                case "10.04": return nfse_sigiss2.tsItemListaServico.Item1004;
                case "10.05": return nfse_sigiss2.tsItemListaServico.Item1005;
                case "10.06": return nfse_sigiss2.tsItemListaServico.Item1006;
                case "10.07": return nfse_sigiss2.tsItemListaServico.Item1007;
                case "10.08": return nfse_sigiss2.tsItemListaServico.Item1008;
                case "10.09": return nfse_sigiss2.tsItemListaServico.Item1009;
                case "10.10": return nfse_sigiss2.tsItemListaServico.Item1010;
                case "11.01": return nfse_sigiss2.tsItemListaServico.Item1101;
                case "11.02": return nfse_sigiss2.tsItemListaServico.Item1102;
                case "11.03": return nfse_sigiss2.tsItemListaServico.Item1103;
                case "11.04": return nfse_sigiss2.tsItemListaServico.Item1104;
                case "12.01": return nfse_sigiss2.tsItemListaServico.Item1201;
                case "12.02": return nfse_sigiss2.tsItemListaServico.Item1202;
                case "12.03": return nfse_sigiss2.tsItemListaServico.Item1203;
                case "12.04": return nfse_sigiss2.tsItemListaServico.Item1204;
                case "12.05": return nfse_sigiss2.tsItemListaServico.Item1205;
                case "12.06": return nfse_sigiss2.tsItemListaServico.Item1206;
                case "12.07": return nfse_sigiss2.tsItemListaServico.Item1207;
                case "12.08": return nfse_sigiss2.tsItemListaServico.Item1208;
                case "12.09": return nfse_sigiss2.tsItemListaServico.Item1209;
                case "12.10": return nfse_sigiss2.tsItemListaServico.Item1210;
                case "12.11": return nfse_sigiss2.tsItemListaServico.Item1211;
                case "12.12": return nfse_sigiss2.tsItemListaServico.Item1212;
                case "12.13": return nfse_sigiss2.tsItemListaServico.Item1213;
                case "12.14": return nfse_sigiss2.tsItemListaServico.Item1214;
                case "12.15": return nfse_sigiss2.tsItemListaServico.Item1215;
                case "12.16": return nfse_sigiss2.tsItemListaServico.Item1216;
                case "12.17": return nfse_sigiss2.tsItemListaServico.Item1217;
                case "13.02": return nfse_sigiss2.tsItemListaServico.Item1302;
                case "13.03": return nfse_sigiss2.tsItemListaServico.Item1303;
                case "13.04": return nfse_sigiss2.tsItemListaServico.Item1304;
                case "13.05": return nfse_sigiss2.tsItemListaServico.Item1305;
                case "14.01": return nfse_sigiss2.tsItemListaServico.Item1401;
                case "14.02": return nfse_sigiss2.tsItemListaServico.Item1402;
                case "14.03": return nfse_sigiss2.tsItemListaServico.Item1403;
                case "14.04": return nfse_sigiss2.tsItemListaServico.Item1404;
                case "14.05": return nfse_sigiss2.tsItemListaServico.Item1405;
                case "14.06": return nfse_sigiss2.tsItemListaServico.Item1406;
                case "14.07": return nfse_sigiss2.tsItemListaServico.Item1407;
                case "14.08": return nfse_sigiss2.tsItemListaServico.Item1408;
                case "14.09": return nfse_sigiss2.tsItemListaServico.Item1409;
                case "14.10": return nfse_sigiss2.tsItemListaServico.Item1410;
                case "14.11": return nfse_sigiss2.tsItemListaServico.Item1411;
                case "14.12": return nfse_sigiss2.tsItemListaServico.Item1412;
                case "14.13": return nfse_sigiss2.tsItemListaServico.Item1413;
                case "15.01": return nfse_sigiss2.tsItemListaServico.Item1501;
                case "15.02": return nfse_sigiss2.tsItemListaServico.Item1502;
                case "15.03": return nfse_sigiss2.tsItemListaServico.Item1503;
                case "15.04": return nfse_sigiss2.tsItemListaServico.Item1504;
                case "15.05": return nfse_sigiss2.tsItemListaServico.Item1505;
                case "15.06": return nfse_sigiss2.tsItemListaServico.Item1506;
                case "15.07": return nfse_sigiss2.tsItemListaServico.Item1507;
                case "15.08": return nfse_sigiss2.tsItemListaServico.Item1508;
                case "15.09": return nfse_sigiss2.tsItemListaServico.Item1509;
                case "15.10": return nfse_sigiss2.tsItemListaServico.Item1510;
                case "15.11": return nfse_sigiss2.tsItemListaServico.Item1511;
                case "15.12": return nfse_sigiss2.tsItemListaServico.Item1512;
                case "15.13": return nfse_sigiss2.tsItemListaServico.Item1513;
                case "15.14": return nfse_sigiss2.tsItemListaServico.Item1514;
                case "15.15": return nfse_sigiss2.tsItemListaServico.Item1515;
                case "15.16": return nfse_sigiss2.tsItemListaServico.Item1516;
                case "15.17": return nfse_sigiss2.tsItemListaServico.Item1517;
                case "15.18": return nfse_sigiss2.tsItemListaServico.Item1518;
                case "16.01": return nfse_sigiss2.tsItemListaServico.Item1601;
                case "17.01": return nfse_sigiss2.tsItemListaServico.Item1701;
                case "17.02": return nfse_sigiss2.tsItemListaServico.Item1702;
                case "17.03": return nfse_sigiss2.tsItemListaServico.Item1703;
                case "17.04": return nfse_sigiss2.tsItemListaServico.Item1704;
                case "17.05": return nfse_sigiss2.tsItemListaServico.Item1705;
                case "17.06": return nfse_sigiss2.tsItemListaServico.Item1706;
                case "17.08": return nfse_sigiss2.tsItemListaServico.Item1708;
                case "17.09": return nfse_sigiss2.tsItemListaServico.Item1709;
                case "17.10": return nfse_sigiss2.tsItemListaServico.Item1710;
                case "17.11": return nfse_sigiss2.tsItemListaServico.Item1711;
                case "17.12": return nfse_sigiss2.tsItemListaServico.Item1712;
                case "17.13": return nfse_sigiss2.tsItemListaServico.Item1713;
                case "17.14": return nfse_sigiss2.tsItemListaServico.Item1714;
                case "17.15": return nfse_sigiss2.tsItemListaServico.Item1715;
                case "17.16": return nfse_sigiss2.tsItemListaServico.Item1716;
                case "17.17": return nfse_sigiss2.tsItemListaServico.Item1717;
                case "17.18": return nfse_sigiss2.tsItemListaServico.Item1718;
                case "17.19": return nfse_sigiss2.tsItemListaServico.Item1719;
                case "17.20": return nfse_sigiss2.tsItemListaServico.Item1720;
                case "17.21": return nfse_sigiss2.tsItemListaServico.Item1721;
                case "17.22": return nfse_sigiss2.tsItemListaServico.Item1722;
                case "17.23": return nfse_sigiss2.tsItemListaServico.Item1723;
                case "17.24": return nfse_sigiss2.tsItemListaServico.Item1724;
                case "18.01": return nfse_sigiss2.tsItemListaServico.Item1801;
                case "19.01": return nfse_sigiss2.tsItemListaServico.Item1901;
                case "20.01": return nfse_sigiss2.tsItemListaServico.Item2001;
                case "20.02": return nfse_sigiss2.tsItemListaServico.Item2002;
                case "20.03": return nfse_sigiss2.tsItemListaServico.Item2003;
                case "21.01": return nfse_sigiss2.tsItemListaServico.Item2101;
                case "22.01": return nfse_sigiss2.tsItemListaServico.Item2201;
                case "23.01": return nfse_sigiss2.tsItemListaServico.Item2301;
                case "24.01": return nfse_sigiss2.tsItemListaServico.Item2401;
                case "25.01": return nfse_sigiss2.tsItemListaServico.Item2501;
                case "25.02": return nfse_sigiss2.tsItemListaServico.Item2502;
                case "25.03": return nfse_sigiss2.tsItemListaServico.Item2503;
                case "25.04": return nfse_sigiss2.tsItemListaServico.Item2504;
                case "26.01": return nfse_sigiss2.tsItemListaServico.Item2601;
                case "27.01": return nfse_sigiss2.tsItemListaServico.Item2701;
                case "28.01": return nfse_sigiss2.tsItemListaServico.Item2801;
                case "29.01": return nfse_sigiss2.tsItemListaServico.Item2901;
                case "30.01": return nfse_sigiss2.tsItemListaServico.Item3001;
                case "31.01": return nfse_sigiss2.tsItemListaServico.Item3101;
                case "32.01": return nfse_sigiss2.tsItemListaServico.Item3201;
                case "33.01": return nfse_sigiss2.tsItemListaServico.Item3301;
                case "34.01": return nfse_sigiss2.tsItemListaServico.Item3401;
                case "35.01": return nfse_sigiss2.tsItemListaServico.Item3501;
                case "36.01": return nfse_sigiss2.tsItemListaServico.Item3601;
                case "37.01": return nfse_sigiss2.tsItemListaServico.Item3701;
                case "38.01": return nfse_sigiss2.tsItemListaServico.Item3801;
                case "39.01": return nfse_sigiss2.tsItemListaServico.Item3901;
                case "40.01": return nfse_sigiss2.tsItemListaServico.Item4001;
                // The message shows the code after dot insertion, so an input of "0301" is
                // reported as 03.01.
                default: throw new ArgumentException("Item da lista de serviço desconhecido: " + item);
            }
        }

        /// <summary>
        /// Maps a two-letter state code to the schema enum. Matching is exact and case-sensitive,
        /// so "sp" or " SP" is not recognised.
        /// </summary>
        public nfse_sigiss2.tsUf selecionaUF(String estado)
        {
            switch (estado)
            {
                case "AC": return nfse_sigiss2.tsUf.AC;
                case "AL": return nfse_sigiss2.tsUf.AL;
                case "AM": return nfse_sigiss2.tsUf.AM;
                case "AP": return nfse_sigiss2.tsUf.AP;
                case "BA": return nfse_sigiss2.tsUf.BA;
                case "CE": return nfse_sigiss2.tsUf.CE;
                case "DF": return nfse_sigiss2.tsUf.DF;
                case "ES": return nfse_sigiss2.tsUf.ES;
                case "GO": return nfse_sigiss2.tsUf.GO;
                case "MA": return nfse_sigiss2.tsUf.MA;
                case "MG": return nfse_sigiss2.tsUf.MG;
                case "MS": return nfse_sigiss2.tsUf.MS;
                case "MT": return nfse_sigiss2.tsUf.MT;
                case "PA": return nfse_sigiss2.tsUf.PA;
                case "PB": return nfse_sigiss2.tsUf.PB;
                case "PE": return nfse_sigiss2.tsUf.PE;
                case "PI": return nfse_sigiss2.tsUf.PI;
                case "PR": return nfse_sigiss2.tsUf.PR;
                case "RJ": return nfse_sigiss2.tsUf.RJ;
                case "RN": return nfse_sigiss2.tsUf.RN;
                case "RO": return nfse_sigiss2.tsUf.RO;
                case "RR": return nfse_sigiss2.tsUf.RR;
                case "RS": return nfse_sigiss2.tsUf.RS;
                case "SC": return nfse_sigiss2.tsUf.SC;
                case "SE": return nfse_sigiss2.tsUf.SE;
                case "SP": return nfse_sigiss2.tsUf.SP;
                case "TO": return nfse_sigiss2.tsUf.TO;
                // Unknown input, including null, returns DF. A caller that needs to tell a real DF
                // apart compares the result's name with the input, as UfSpecified does in
                // ConverteEnviarLoteRpsEnvio.
                default: return nfse_sigiss2.tsUf.DF;
            }
        }

        /// <summary>
        /// Turns a date-time text with an AM/PM suffix into yyyy-MM-ddTHH:mm:ss on the 24-hour
        /// clock. Text without a space between date and time makes IndexOf return -1, and Substring
        /// then throws.
        /// </summary>
        public string formataDateTime(string dataHora)
        {

            string data = null;
            string hora = null;

            // PM branch: the suffix is removed before parsing, so the parsed hour is the 12-hour
            // value, and it is shifted when formatting below.
            if (dataHora.Contains("PM") && dataHora.EndsWith("PM"))
            {
                dataHora = dataHora.Replace(" PM", "");
                int pos = dataHora.IndexOf(" ");
                data = dataHora.Substring(0, pos);
                hora = dataHora.Substring(pos);
                dataHora = data + hora;

                // The invariant culture reads a slash date month first.
                var tempo = DateTime.Parse(dataHora, CultureInfo.InvariantCulture);
                dataHora = tempo.ToString("yyyy-MM-dd HH:mm:ss");

                // Convert.ToDateTime reads the yyyy-MM-dd HH:mm:ss text just produced using the
                // current culture.
                DateTime conversor = Convert.ToDateTime(dataHora);

                data = String.Format("{0}-{1}-{2}", (conversor.Year).ToString("00"), (conversor.Month).ToString("00"), (conversor.Day).ToString("00"));
                // Hour % 12 + 12 moves afternoon hours onto the 24-hour clock. 1:05:00 PM has hour
                // 1 and becomes 13, while 12:30:00 PM has hour 12 and stays 12, because 12 % 12 is
                // 0.
                hora = String.Format("{0}:{1}:{2}", (conversor.Hour % 12 + 12).ToString("00"), conversor.Minute.ToString("00"), conversor.Second.ToString("00"));

                dataHora = data + "T" + hora;

            }
            else
            {
                // AM branch, also taken when there is no suffix at all. Midnight written as 12 is
                // turned into 00 first, so 12:10:00 AM parses as 00:10:00; then the suffix is
                // dropped, and the space between date and time becomes T.
                if (dataHora.EndsWith(" AM")) dataHora = dataHora.Replace(" 12:", " 00:");
                dataHora = dataHora.Replace(" AM", "");
                int pos = dataHora.IndexOf(" ");
                data = dataHora.Substring(0, pos);
                hora = dataHora.Substring(pos);
                dataHora = data + hora;

                var tempo = DateTime.Parse(dataHora, CultureInfo.InvariantCulture);
                dataHora = tempo.ToString("yyyy-MM-dd HH:mm:ss");

                dataHora = dataHora.Replace(" ", "T");
            }

            return dataHora;
        }

        /// <summary>
        /// Posts xml to url as one SOAP operation and returns the whole response body as text.
        /// There is no try here: a failing connection, a timeout or an error status propagates to
        /// the calling Beltaro method, and none of those methods catch around this call.
        /// </summary>
        private string Transmite(String url, X509Certificate2 certificado, String operacao, string xml, string cnpj)
        {
            // Create returns an HttpWebRequest for http and https URLs, which the cast relies on;
            // the client certificate is attached only when the URL starts with https.
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            if (url.ToLower().StartsWith("https"))
            {
                request.ClientCertificates.Add(certificado);
            }
            request.Method = "POST";
            request.ContentType = "text/xml;charset=UTF-8";

            // SOAP 1.2 envelope. The operation element carries the fixed header and the request
            // data, each wrapped in CDATA so the inner XML travels as text without escaping.
            string body = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tem=\"http://tempuri.org/\">" +
                        "<soap:Body>" +
                            "<tem:" + operacao + ">" +
                                "<tem:nfseCabecMsg><![CDATA[" + CABECALHO + "]]></tem:nfseCabecMsg>" +
                                "<tem:nfseDadosMsg><![CDATA[" +
                                    xml +
                                "]]></tem:nfseDadosMsg>" +
                            "</tem:" + operacao + ">" +
                        "</soap:Body>" +
                    "</soap:Envelope>";

            Log.WriteLine("URL DO SOAP: " + url);
            Log.WriteLine("soap: \n" + body);

            // Optional per-CNPJ Timeout setting, read as whole seconds. Text that is empty or not
            // an integer leaves timeoutTemp at 0.
            string timeoutMunicipio = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "Timeout").Trim();
            int timeoutTemp = 0;
            Int32.TryParse(timeoutMunicipio, out timeoutTemp);

            // Only values above 100 are applied, converted to milliseconds: "150" sets 150000.
            // Values of 100 or less keep the HttpWebRequest default of 100000 milliseconds, which
            // is already 100 seconds.
            if(timeoutTemp > 100)
            {
                int timeoutAtual = request.Timeout;
                request.Timeout = (timeoutTemp * 1000);
                Log.WriteLine("Timeout alterado de " + timeoutAtual + " para: " + (timeoutTemp * 1000));
            }

            var encoding = new UTF8Encoding();
            var bytes = encoding.GetBytes(body);

            // ContentLength has to be set before GetRequestStream. It is the UTF-8 byte count, not
            // the character count, so accented characters are counted correctly.
            request.ContentLength = bytes.Length;
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }

            // GetResponse throws WebException for error statuses, so only success bodies are
            // returned from here.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // StreamReader decodes as UTF-8 unless a byte-order mark says otherwise; the using
                // blocks dispose the reader and the response before the text is returned.
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Normalises a date text to yyyy-MM-ddTHH:mm:ss. It tries US English rules first, then the
        /// current culture; if both fail, it logs and returns the current local time. The method
        /// never throws and never returns the unparsed input.
        /// </summary>
        private string FormataData(String data)
        {
            try
            {
                // US English parsing reads a slash date month first, and an ISO
                // yyyy-MM-ddTHH:mm:ss text also parses here. A null input gives DateTime.MinValue,
                // so it comes out as 0001-01-01T00:00:00 on this first try.
                data = Convert.ToDateTime(data, new System.Globalization.CultureInfo("en-US")).ToString("yyyy-MM-ddTHH:mm:ss");
            }
            catch (Exception)
            {
                try
                {
                    Log.WriteLine("erro FormataData(1)");
                    // Second try with the current culture, reached only when US English parsing
                    // failed.
                    data = Convert.ToDateTime(data).ToString("yyyy-MM-ddTHH:mm:ss");
                }
                catch (Exception)
                {
                    Log.WriteLine("erro FormataData(2)");
                    // Last resort: the current local time replaces the unparsable input, so a bad
                    // date from the service is reported as the moment of conversion.
                    data = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                }
            }
            return data;
        }

        /// <summary>
        /// Rewrites each MensagemRetorno node as MensagemRetorno markup by position: the first
        /// three child nodes are taken as Codigo, Mensagem and Correcao, whatever their names. The
        /// result is only the concatenated elements, with no ListaMensagemRetorno wrapper.
        /// </summary>
        private void ConverteListaMensagemRetorno(XmlNodeList listadeerros, out string msgRetorno)
        {
            msgRetorno = "";
            string codigo = "";
            string msg = "";
            string correcao = "";
            foreach (XmlNode node in listadeerros)
            {
                // LoadXml does not keep whitespace-only text between elements by default, so the
                // child positions are those of the elements themselves. A missing child gives an
                // empty value here instead of an exception.
                codigo = node.ChildNodes.Item(0) != null ? node.ChildNodes.Item(0).InnerText : "";
                msg = node.ChildNodes.Item(1) != null ? node.ChildNodes.Item(1).InnerText : "";
                correcao = node.ChildNodes.Item(2) != null ? node.ChildNodes.Item(2).InnerText : "";
                // Blank means empty after trimming: a Codigo made of spaces becomes E99, and a
                // blank message or correction gets the fixed texts below.
                if (codigo.Trim().Equals("")) codigo = "E99";
                if (msg.Trim().Equals("")) msg = "Não foi retornada mensagem de retorno!";
                if (correcao.Trim().Equals("")) correcao = "Verficar erro encontrado!";

                msgRetorno += "<MensagemRetorno>" +
                                "<Codigo>" + codigo + "</Codigo>" +
                                "<Mensagem>" + msg + "</Mensagem>" +
                                "<Correcao>" + correcao + "</Correcao>" +
                              "</MensagemRetorno>";
            }
        }

        /// <summary>
        /// String-based parser for a batch-send reply. Checks run in this order: MensagemRetorno
        /// nodes first, then any Codigo element, and only then a success reply built from
        /// NumeroLote, Protocolo and DataRecebimento. The first LoadXml sits outside the try, so
        /// malformed input throws to the caller instead of becoming an E99 reply.
        /// </summary>
        private string ConverteEnviarLoteRpsResposta(string resp)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(resp);

            String retornoEnviar = "";

            XmlNodeList listaMensagemRetornoEnvio = null;
            XmlNodeList listaCodigoEnvio = null;
            XmlNodeList listaMensagemEnvio = null;
            XmlNodeList listaCorrecoEnvio = null;

            retornoEnviar = resp;

            try
            {
                xmlDoc.LoadXml(retornoEnviar);
                listaMensagemRetornoEnvio = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                listaCodigoEnvio = xmlDoc.GetElementsByTagName("Codigo", "*");
                listaMensagemEnvio = xmlDoc.GetElementsByTagName("Mensagem", "*");
                listaCorrecoEnvio = xmlDoc.GetElementsByTagName("Correcao", "*");

                // Each message copies its first two children as Codigo and Mensagem, and adds
                // Correcao only when a third child has text. A message with fewer than three
                // children makes Item(2) return null, and the read throws into the catch.
                if (listaMensagemRetornoEnvio != null && listaMensagemRetornoEnvio.Count > 0)
                {
                    resp = "";
                    foreach (XmlNode node in listaMensagemRetornoEnvio)
                    {
                        resp = resp + "<MensagemRetorno><Codigo>" +
                                    node.ChildNodes.Item(0).InnerText +
                                    "</Codigo><Mensagem>" +
                                    node.ChildNodes.Item(1).InnerText +
                                    "</Mensagem>";
                        if (node.ChildNodes.Item(2).InnerText != null && node.ChildNodes.Item(2).InnerText != "")
                        {
                            resp += "<Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao>";
                        }
                        resp += "</MensagemRetorno>";
                    }

                    retornoEnviar = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + resp + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else if (listaCodigoEnvio != null && listaCodigoEnvio.Count > 0)
                {
                    // A Codigo outside any MensagemRetorno is reported from the first Codigo and
                    // Mensagem elements; Correcao is added only when one exists and has text.
                    retornoEnviar = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                                            "<MensagemRetorno><Codigo>" + listaCodigoEnvio[0].InnerText +
                                            "</Codigo><Mensagem>" + listaMensagemEnvio[0].InnerText +
                                            "</Mensagem>";
                    if (listaCorrecoEnvio != null && listaCorrecoEnvio.Count > 0 && listaCorrecoEnvio[0].InnerText != "")
                    {
                        retornoEnviar = retornoEnviar + "<Correcao>" + listaCorrecoEnvio[0].InnerText + "</Correcao>";
                    }
                    retornoEnviar += "</MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else
                {
                    // Success path. A missing element makes the [0] read yield no node, and the
                    // next access throws, which the catch reports as E99. DataRecebimento goes
                    // through FormataData, so an unparsable date becomes the current time.
                    string numeroLoteEnvio, protocoloEnvio, dataRecebimentoEnvio;
                    numeroLoteEnvio = xmlDoc.GetElementsByTagName("NumeroLote", "*")[0].InnerText;
                    protocoloEnvio = xmlDoc.GetElementsByTagName("Protocolo", "*")[0].InnerText;
                    dataRecebimentoEnvio = xmlDoc.GetElementsByTagName("DataRecebimento", "*")[0].InnerText;
                    retornoEnviar = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                         "<NumeroLote>" + numeroLoteEnvio + "</NumeroLote>" +
                                         "<DataRecebimento>" + FormataData(dataRecebimentoEnvio) + "</DataRecebimento>" +
                                         "<Protocolo>" + protocoloEnvio + "</Protocolo></EnviarLoteRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERRO converteEnviarLoteRpsRespostaOrig(): " + ex.ToString());
                retornoEnviar = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                    "<ListaMensagemRetorno>" +
                                        "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.ToString() + "</Mensagem>" +
                                        "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>" +
                                    "</ListaMensagemRetorno>" +
                                "</EnviarLoteRpsResposta>";
            }

            return retornoEnviar;
        }

        /// <summary>
        /// Parses a batch status reply into a ConsultarLoteRpsResposta string. The payload comes
        /// from ConsultarLoteRpsResult, or from nfseDadosMsg when that is absent; if neither
        /// exists, the [0] read throws and the catch returns Situacao 1 with the exception text.
        /// Success gives Situacao 4 with one NFS-e, and messages give Situacao 3.
        /// </summary>
        public string ConverteConsultarLoteRpsResposta(string resp)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            String retornoConsultordepois = "";
            try
            {
                xmlDoc.LoadXml(resp);
                XmlNodeList RetornogetResult = xmlDoc.GetElementsByTagName("ConsultarLoteRpsResult", "*");
                if (RetornogetResult == null || RetornogetResult.Count == 0)
                {
                    RetornogetResult = xmlDoc.GetElementsByTagName("nfseDadosMsg", "*");
                }
                resp = RetornogetResult[0].InnerText;

                // InnerText already decodes one level of escaping; this Replace decodes a second
                // level when the payload was escaped twice.
                resp = resp.Replace("&lt;", "<").Replace("&gt;", ">");

                // With two or more CompNfse blocks, the split yields three or more pieces, and the
                // text is cut right after the first </CompNfse> (11 characters long). A single
                // block gives two pieces and no cut.
                string[] SeparaString = resp.Split(new string[] { "</CompNfse>" }, StringSplitOptions.None);
                if (SeparaString.Length > 2)
                {
                    resp = resp.Substring(0, resp.IndexOf("</CompNfse>") + 11);
                }

                Log.WriteLine("Resposta convertida: \n" + resp);

                // An empty payload returns at once with Situacao 1 and an E999 message, before the
                // payload is parsed a second time.
                if (resp == "")
                {
                    return "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                    "<Situacao>1</Situacao>" +
                                    "<ListaMensagemRetorno><MensagemRetorno>" +
                                    "<Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem>" +
                                    "<Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>" +
                                    "</ListaMensagemRetorno>" +
                                    "</ConsultarLoteRpsResposta>";
                }
                XmlNodeList listaMensagemRetornoDepois = null;
                XmlNodeList listaDataEmissaoDepois = null;
                XmlNodeList listanumeroconsultarDepois = null;
                XmlNodeList listaserieconsultarDepois = null;
                XmlNodeList listaVerificar = null;
                string numeroRps = "";
                string serie = "";
                string situacao = "";


                // Reuses the same XmlDocument: loading the unwrapped payload replaces the SOAP
                // document, and every node list taken below comes from the payload.
                xmlDoc.LoadXml(resp);
                listaDataEmissaoDepois = xmlDoc.GetElementsByTagName("DataEmissao", "*");
                // Only the first DataEmissao in document order is used, normalised by FormataData,
                // and it fills the NFS-e date, the RPS date and Competencia alike.
                String dataEmissao = listaDataEmissaoDepois.Count > 0 ? FormataData(listaDataEmissaoDepois[0].InnerText) : "";
                listanumeroconsultarDepois = xmlDoc.GetElementsByTagName("Numero", "*");
                listaserieconsultarDepois = xmlDoc.GetElementsByTagName("Serie", "*");
                listaVerificar = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");

                resp = "";
                situacao = "";

                // The loop keeps overwriting, so numeroRps ends up as the first child of the last
                // IdentificacaoRps in the document.
                XmlNodeList listaReRps = xmlDoc.GetElementsByTagName("IdentificacaoRps", "*");
                foreach (XmlNode node in listaReRps)
                {
                    numeroRps = node.ChildNodes.Item(0).InnerText;
                }
                // Defaults used when the payload lacks these values: RPS number 0 and series ".".
                if (numeroRps == "") { numeroRps = "0"; }

                serie = listaserieconsultarDepois.Count > 0 ? listaserieconsultarDepois[0].InnerText : "";
                if (serie == "") { serie = "."; }

                // Any Numero element anywhere counts as success, and the first one in document
                // order is reported as the NFS-e number. A CodigoVerificacao must then exist, or
                // the [0] access throws into the catch.
                if (listanumeroconsultarDepois != null && listanumeroconsultarDepois.Count > 0)
                {
                    retornoConsultordepois =
                        "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>4</Situacao>" +
                        "<ListaNfse><CompNfse><Nfse><InfNfse>" +
                        "<Numero>" + listanumeroconsultarDepois[0].InnerText + "</Numero>" +
                        "<CodigoVerificacao>" + listaVerificar[0].InnerText + "</CodigoVerificacao>" +
                        "<DataEmissao>" + dataEmissao + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps>" +
                        "<IdentificacaoRps><Numero>" + numeroRps + "</Numero><Serie>" + serie + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                        "<DataEmissao>" + dataEmissao + "</DataEmissao>" +
                        "<Status>1</Status>" +
                        "</Rps>" +
                        "<Competencia>" + dataEmissao + "</Competencia>" +
                        "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    if (listanumeroconsultarDepois == null || listanumeroconsultarDepois.Count == 0)
                    {
                        listaMensagemRetornoDepois = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                        if (listaMensagemRetornoDepois.Count == 0)
                        {
                            // With no MensagemRetorno, an E999 empty-reply message is placed
                            // first; any Codigo elements found are still appended after it.
                            resp = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                        }

                        // Codes and messages are paired by index across the whole document, so a
                        // Codigo without a Mensagem at the same index throws into the catch. Each
                        // rebuilt message carries only Codigo and Mensagem.
                        XmlNodeList listaCodigoDepois = xmlDoc.GetElementsByTagName("Codigo", "*");
                        XmlNodeList listaMensagemDepois = xmlDoc.GetElementsByTagName("Mensagem", "*");
                        XmlNodeList listaCorrecao = xmlDoc.GetElementsByTagName("Correcao", "*");
                        for (int i = 0; i < listaCodigoDepois.Count; i++)
                        {
                            resp = resp +
                                    "<MensagemRetorno><Codigo>" +
                                    listaCodigoDepois[i].InnerText +
                                "</Codigo><Mensagem>" +
                                    listaMensagemDepois[i].InnerText +
                                    "</Mensagem></MensagemRetorno>";
                            // Situacao becomes 3 once at least one code is found; with no codes it
                            // stays empty in the reply.
                            situacao = "3";
                            Log.WriteLine("RESP " + resp);
                        }
                    }
                    else
                    {
                        resp = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                        situacao = "2";
                    }

                    retornoConsultordepois = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                             "<Situacao>" + situacao + "</Situacao>" +
                                             "<ListaMensagemRetorno>" + resp +
                                             "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }

            }
            catch (System.Exception e)
            {
                Log.WriteLine("ERRO  ConverteConsultarLoteRpsResposta(): " + e.Message);
                retornoConsultordepois = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                            "<Situacao>1</Situacao>" +
                                            "<ListaMensagemRetorno><MensagemRetorno>" +
                                            "<Codigo>E99</Codigo><Mensagem>" + e.ToString() + "</Mensagem>" +
                                            "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>" +
                                            "</ListaMensagemRetorno>" +
                                        "</ConsultarLoteRpsResposta>";
            }
            return retornoConsultordepois;
        }

        /// <summary>
        /// Parses a query-by-RPS reply the same way as the batch status parser, but without
        /// Situacao and without defaults. When a Numero exists, the first Serie, CodigoVerificacao
        /// and DataEmissao must exist too, or the result becomes the E99 catch reply.
        /// </summary>
        public string ConverteConsultarNfseRpsResposta(string resp)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            String retornoConsultordepois = "";
            try
            {
                xmlDoc.LoadXml(resp);
                XmlNodeList RetornogetResult = xmlDoc.GetElementsByTagName("ConsultarNfsePorRpsResult", "*");
                if (RetornogetResult == null || RetornogetResult.Count == 0)
                {
                    RetornogetResult = xmlDoc.GetElementsByTagName("nfseDadosMsg", "*");
                }
                resp = RetornogetResult[0].InnerText;

                resp = resp.Replace("&lt;", "<").Replace("&gt;", ">");

                Log.WriteLine("Resposta convertida: \n" + resp);

                XmlNodeList listaMensagemRetornoDepois = null;
                XmlNodeList listaDataEmissaoDepois = null;
                XmlNodeList listanumeroconsultarDepois = null;
                XmlNodeList listaserieconsultarDepois = null;
                XmlNodeList listaverificar = null;
                string numeroRps = "";

                // As in the batch parser, the unwrapped payload replaces the SOAP document before
                // the lookups.
                xmlDoc.LoadXml(resp);
                listaDataEmissaoDepois = xmlDoc.GetElementsByTagName("DataEmissao", "*");
                listanumeroconsultarDepois = xmlDoc.GetElementsByTagName("Numero", "*");
                listaserieconsultarDepois = xmlDoc.GetElementsByTagName("Serie", "*");
                listaverificar = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");

                resp = "";

                XmlNodeList listaReRps = xmlDoc.GetElementsByTagName("IdentificacaoRps", "*");
                // numeroRps ends up as the first child of the last IdentificacaoRps; with none, it
                // stays empty and an empty Numero is written.
                foreach (XmlNode node in listaReRps)
                {
                    numeroRps = node.ChildNodes.Item(0).InnerText;
                }

                if (listanumeroconsultarDepois != null && listanumeroconsultarDepois.Count > 0)
                {
                    retornoConsultordepois = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                             "<CompNfse>" +
                                             "<Nfse>" +
                                             "<InfNfse>" +
                                             "<Numero>" + listanumeroconsultarDepois[0].InnerText + "</Numero>" +
                                             "<CodigoVerificacao>" + listaverificar[0].InnerText + "</CodigoVerificacao>" +
                                             "<DataEmissao>" + FormataData(listaDataEmissaoDepois[0].InnerText) + "</DataEmissao>" +
                                             "<DeclaracaoPrestacaoServico>" +
                                             "<InfDeclaracaoPrestacaoServico>" +
                                             "<Rps>" +
                                             "<IdentificacaoRps>" +
                                             "<Numero>" + numeroRps + "</Numero>" +
                                             "<Serie>" + listaserieconsultarDepois[0].InnerText + "</Serie>" +
                                             "<Tipo>1</Tipo>" +
                                             "</IdentificacaoRps>" +
                                             "<DataEmissao>" + FormataData(listaDataEmissaoDepois[0].InnerText) + "</DataEmissao>" +
                                             "<Status>1</Status>" +
                                             "</Rps>" +
                                             "<Competencia>" + FormataData(listaDataEmissaoDepois[0].InnerText) + "</Competencia>" +
                                             "</InfDeclaracaoPrestacaoServico>" +
                                             "</DeclaracaoPrestacaoServico>" +
                                             "</InfNfse>" +
                                             "</Nfse>" +
                                             "</CompNfse>" +
                                             "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    if (listanumeroconsultarDepois == null || listanumeroconsultarDepois.Count == 0)
                    {
                        listaMensagemRetornoDepois = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                        if (listaMensagemRetornoDepois.Count == 0)
                        {
                            resp = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                        }

                        XmlNodeList listaCodigoDepois = xmlDoc.GetElementsByTagName("Codigo", "*");
                        XmlNodeList listaMensagemDepois = xmlDoc.GetElementsByTagName("Mensagem", "*");
                        XmlNodeList listaCorrecao = xmlDoc.GetElementsByTagName("correcao", "*");
                        for (int i = 0; i < listaCodigoDepois.Count; i++)
                        {
                            resp = resp +
                                   "<MensagemRetorno><Codigo>" +
                                    listaCodigoDepois[i].InnerText +
                                    "</Codigo><Mensagem>" +
                                    listaMensagemDepois[i].InnerText +
                                    "</Mensagem></MensagemRetorno>";
                            Log.WriteLine("RESP " + resp);
                        }
                    }
                    else
                    {
                        resp = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                    }

                    retornoConsultordepois = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                             "<ListaMensagemRetorno>" + resp +
                                             "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }

            }
            catch (System.Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch " + e.Message);
                retornoConsultordepois =
                    "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaMensagemRetorno><MensagemRetorno>" +
                            "<Codigo>E99</Codigo><Mensagem>" + e.ToString() + "</Mensagem>" +
                            "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                        "</MensagemRetorno></ListaMensagemRetorno>" +
                    "</ConsultarNfseRpsResposta>";
            }
            return retornoConsultordepois;
        }

        /// <summary>
        /// Parses a range-query reply. On top of the shared unescaping, it collapses doubled
        /// quotes, keeps only the text up to the first CompNfse, and turns a SOAP Fault (Code,
        /// Reason, Detail) into messages when one is present.
        /// </summary>
        public string ConverteConsultarNfseResposta(string resp)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            String retornoConsultordepois = "";

            try
            {
                xmlDoc.LoadXml(resp);
                XmlNodeList RetornogetResult = xmlDoc.GetElementsByTagName("ConsultarNfsePorFaixaResult", "*");
                if (RetornogetResult == null || RetornogetResult.Count == 0)
                {
                    RetornogetResult = xmlDoc.GetElementsByTagName("nfseDadosMsg", "*");
                }
                resp = RetornogetResult[0].InnerText;

                // Collapsing doubled quotes also alters an empty attribute: URI=""> turns into
                // URI=">, which the next line restores to URI=""> so the text parses.
                resp = resp.Replace("&lt;", "<").Replace("&gt;", ">").Replace("\"\"", "\"");
                resp = resp.Replace("URI=\">", "URI=\"\">");

                // Unlike the batch parser, even a single CompNfse triggers the cut, so any text
                // after the first </CompNfse> (11 characters) is always dropped.
                if (resp.Contains("</CompNfse>")) resp = resp.Substring(0, resp.IndexOf("</CompNfse>") + 11);

                Log.WriteLine("Resposta convertida: \n" + resp);

                XmlNodeList listaDataEmissaoDepois = null;
                XmlNodeList listanumeroconsultarDepois = null;
                XmlNodeList listaserieconsultarDepois = null;
                XmlNodeList listaverificar = null;

                string numeroRps = "";

                xmlDoc.LoadXml(resp);
                listaDataEmissaoDepois = xmlDoc.GetElementsByTagName("DataEmissao", "*");
                listanumeroconsultarDepois = xmlDoc.GetElementsByTagName("Numero", "*");
                listaserieconsultarDepois = xmlDoc.GetElementsByTagName("Serie", "*");
                listaverificar = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");

                resp = "";

                XmlNodeList listaReRps = xmlDoc.GetElementsByTagName("IdentificacaoRps", "*");
                foreach (XmlNode node in listaReRps)
                {
                    numeroRps = node.ChildNodes.Item(0).InnerText;
                }

                if (listanumeroconsultarDepois != null && listanumeroconsultarDepois.Count > 0)
                {
                    // The first Numero found is taken as the NFS-e number; when no Serie exists,
                    // the series is written as E.
                    retornoConsultordepois = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                             "<ListaNfse>" +
                                             "<CompNfse>" +
                                             "<Nfse>" +
                                             "<InfNfse>" +
                                             "<Numero>" + listanumeroconsultarDepois[0].InnerText + "</Numero>" +
                                             "<CodigoVerificacao>" + listaverificar[0].InnerText + "</CodigoVerificacao>" +
                                             "<DataEmissao>" + FormataData(listaDataEmissaoDepois[0].InnerText) + "</DataEmissao>" +
                                             "<DeclaracaoPrestacaoServico>" +
                                             "<InfDeclaracaoPrestacaoServico>" +
                                             "<Rps>" +
                                             "<IdentificacaoRps><Numero>" + numeroRps + "</Numero><Serie>" + (listaserieconsultarDepois.Count > 0 ? listaserieconsultarDepois[0].InnerText : "E") + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                                             "<DataEmissao>" + FormataData(listaDataEmissaoDepois[0].InnerText) + "</DataEmissao>" +
                                             "<Status>1</Status>" +
                                             "</Rps>" +
                                             "<Competencia>" + FormataData(listaDataEmissaoDepois[0].InnerText) + "</Competencia>" +
                                             "</InfDeclaracaoPrestacaoServico>" +
                                             "</DeclaracaoPrestacaoServico>" +
                                             "</InfNfse>" +
                                             "</Nfse>" +
                                             "</CompNfse>" +
                                             "</ListaNfse>" +
                                             "</ConsultarNfseFaixaResposta>";
                }
                else
                {
                    if (listanumeroconsultarDepois == null || listanumeroconsultarDepois.Count == 0)
                    {

                        XmlNodeList listaMensagemConsultarDepois = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                        // Fault is matched by local name in any namespace, alongside
                        // MensagemRetorno. The E999 placeholder is used only when neither is
                        // present, and when both are present, both kinds of message are appended.
                        XmlNodeList listaFaultDepois = xmlDoc.GetElementsByTagName("Fault", "*");
                        if (listaMensagemConsultarDepois.Count == 0 && listaFaultDepois.Count == 0)
                        {
                            resp = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                        }

                        if (listaMensagemConsultarDepois.Count != 0)
                        {

                            XmlNodeList listaCodigoDepois = xmlDoc.GetElementsByTagName("Codigo", "*");
                            XmlNodeList listaMensagemDepois = xmlDoc.GetElementsByTagName("Mensagem", "*");
                            XmlNodeList listaCorrecao = xmlDoc.GetElementsByTagName("correcao", "*");
                            for (int i = 0; i < listaCodigoDepois.Count; i++)
                            {
                                resp = resp +
                                        "<MensagemRetorno><Codigo>" +
                                        listaCodigoDepois[i].InnerText +
                                        "</Codigo><Mensagem>" +
                                        listaMensagemDepois[i].InnerText +
                                        "</Mensagem></MensagemRetorno>";
                                Log.WriteLine("RESP " + resp);
                            }
                        }

                        if (listaFaultDepois.Count != 0)
                        {

                            XmlNodeList listaCodeDepois = xmlDoc.GetElementsByTagName("Code", "*");
                            XmlNodeList listaReasonDepois = xmlDoc.GetElementsByTagName("Reason", "*");
                            XmlNodeList listaDetailDepois = xmlDoc.GetElementsByTagName("Detail", "*");
                            for (int i = 0; i < listaCodeDepois.Count; i++)
                            {
                                resp = resp +
                                    "<MensagemRetorno><Codigo>" +
                                    listaCodeDepois[i].InnerText +
                                    "</Codigo><Mensagem>" +
                                    listaReasonDepois[i].InnerText +
                                    "</Mensagem><Correcao>" +
                                    listaDetailDepois[i].InnerText +
                                    "</Correcao></MensagemRetorno>";
                                Log.WriteLine("RESP " + resp);
                            }
                        }

                    }
                    else
                    {
                        resp = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                    }

                    retornoConsultordepois = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                             "<ListaMensagemRetorno>" + resp +
                                             "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (System.Exception e)
            {
                Log.WriteLine("ERRO ConverteConsultarNfseResposta(): " + e.Message);
                retornoConsultordepois = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                            "<ListaMensagemRetorno><MensagemRetorno>" +
                                                "<Codigo>E99</Codigo><Mensagem>" + e.ToString() + "</Mensagem>" +
                                                "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>" +
                                            "</ListaMensagemRetorno>" +
                                         "</ConsultarNfseFaixaResposta>";
            }
            return retornoConsultordepois;
        }

        /// <summary>
        /// Parses a cancellation reply. After unwrapping CancelaNotaResult or nfseDadosMsg and
        /// unescaping, any Numero element means success, and the success body is built from the
        /// request by MontaRetCancelamento rather than from the reply. Otherwise each
        /// MensagemRetorno is rebuilt from its first two children.
        /// </summary>
        public string ConverteCancelarNfseResposta(String resp, BeltaroCancelarNfseEnvio envio)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            String retornoCancelarDepois = "";

            try
            {
                xmlDoc.LoadXml(resp);
                XmlNodeList RetornogetResult = xmlDoc.GetElementsByTagName("CancelaNotaResult", "*");
                if (RetornogetResult == null || RetornogetResult.Count == 0)
                {
                    RetornogetResult = xmlDoc.GetElementsByTagName("nfseDadosMsg", "*");
                }
                resp = RetornogetResult[0].InnerText;
                resp = resp.Replace("&lt;", "<").Replace("&gt;", ">").Replace("\"\"", "\"");
                resp = resp.Replace("&lt;", "<").Replace("&gt;", ">");
                // Both of these declaration spellings are removed, so the text loaded next starts
                // with element content; a declaration written any other way stays in place.
                resp = resp.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");
                resp = resp.Replace("<?xml version='1.0' encoding='utf-8'?>", "");

                resp = resp.Replace("URI=\">", "URI=\"\">");

                Log.WriteLine("Resposta convertida: \n" + resp);

                xmlDoc.LoadXml(resp);

                XmlNodeList listaNumerocancelarDepois = null;
                listaNumerocancelarDepois = xmlDoc.GetElementsByTagName("Numero", "*");

                if (listaNumerocancelarDepois != null && listaNumerocancelarDepois.Count > 0)
                {
                    retornoCancelarDepois = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    MontaRetCancelamento(resp, envio) +
                    "</CancelarNfseResposta>";
                }
                else
                {
                    XmlNodeList listaMensagemRetornoCancelarDepois = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    resp = "";
                    foreach (XmlNode node in listaMensagemRetornoCancelarDepois)
                    {
                        resp = resp + "<MensagemRetorno>" +
                                        "<Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo>" +
                                        "<Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem>" +
                                      "</MensagemRetorno>";
                    }

                    retornoCancelarDepois = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + resp + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch (System.Exception e)
            {
                Log.WriteLine("ERRO: ConverteCancelarNfseResposta(): " + e.ToString());
                retornoCancelarDepois = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + e.ToString() + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
            return retornoCancelarDepois;

        }

        /// <summary>
        /// Builds a RetCancelamento confirmation entirely from the request envio and the local
        /// clock. The number, CNPJ, municipal registration, municipality and cancellation code are
        /// echoed, DataHora is the current time, versao is 2.01, and the document is always written
        /// as Cnpj.
        /// </summary>
        public string MontaRetCancelamento(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
        {
            // This is the number the caller sent, before any four-character removal applied to the
            // outgoing request.
            string nfse = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string cpfcnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            string dataHora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            string retConfirmacaoCancelamento = "<RetCancelamento>" +
                                            "<NfseCancelamento versao=\"2.01\">" +
                                            "<Confirmacao>" +
                                            "<Pedido>" +
                                            "<InfPedidoCancelamento>" +
                                            "<IdentificacaoNfse>" +
                                            "<Numero>" + nfse + "</Numero>" +
                                            "<CpfCnpj>" +
                                            "<Cnpj>" + cpfcnpj + "</Cnpj>" +
                                            "</CpfCnpj>" +
                                            "<InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal>" +
                                            "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio>" +
                                            "</IdentificacaoNfse>" +
                                            "<CodigoCancelamento>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento + "</CodigoCancelamento>" +
                                            "</InfPedidoCancelamento>" +
                                            "</Pedido>" +
                                            "<DataHora>" + dataHora + "</DataHora>" +
                                            "</Confirmacao>" +
                                            "</NfseCancelamento>" +
                                            "</RetCancelamento>";
            return retConfirmacaoCancelamento;
        }
        #endregion Conversões genérica
    }
}
