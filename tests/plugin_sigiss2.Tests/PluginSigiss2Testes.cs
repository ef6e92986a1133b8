/*
 * Runs plugin_sigiss2 end to end against one Ambiente, which xUnit builds once and shares across
 * every test in the class. Most tests read a request sample from the entradas folder and give it
 * its own prestador CNPJ and RPS numbers, because the server's state is shared. They send it
 * through the plugin and check the raw XML reply by substring or regex. The remaining tests call
 * the plugin's converters directly on hand-written XML or on samples. One checks that a message
 * missing a required element is refused before it is sent.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace plugin_sigiss2.Tests
{
    public class PluginSigiss2Testes : IClassFixture<Ambiente>
    {
        private readonly Ambiente ambiente;
        /// <summary>
        /// Used through IPluginSolucao here; tests that call the converters build a concrete
        /// plugins.plugin_sigiss2 of their own.
        /// </summary>
        private readonly IPluginSolucao plugin = new plugins.plugin_sigiss2();

        public PluginSigiss2Testes(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>
        /// Reads the sample from entradas beside the test binaries; a missing or malformed file
        /// throws before any request is built.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (FileStream fluxo = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "entradas", arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(fluxo);
        }

        // O lote de exemplo (dois RPS) para outro prestador, com os RPS numerados a partir de "primeiro"
        private static BeltaroEnviarLoteRpsEnvio Lote(string cnpj, int primeiro)
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = cnpj;
            foreach (tcDeclaracaoPrestacaoServico rps in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
                rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = (primeiro++).ToString();
            return envio;
        }

        private string Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            // The plugin writes its reply into this ref string, so the helper returns whatever
            // text the plugin wrote.
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, ambiente.Url, ambiente.Certificado, ref resposta);
            return resposta;
        }

        private string ConsultaLote(string cnpj, string protocolo)
        {
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = "";
            // Queries pass null as the certificate; only sending and cancelling use
            // Ambiente.Certificado.
            plugin.BeltaroConsultarLoteRps(envio, ambiente.Url, null, ref resposta);
            return resposta;
        }

        private string ConsultaRps(string cnpj, string numero)
        {
            BeltaroConsultarNfseRpsEnvio envio = Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
            envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero;
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(envio, ambiente.Url, null, ref resposta);
            return resposta;
        }

        private string ConsultaFaixa(string cnpj, string inicial, string final)
        {
            BeltaroConsultarNfseEnvio envio = Le<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml");
            envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item = cnpj;
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = inicial;
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = final;
            string resposta = "";
            plugin.BeltaroConsultarNfse(envio, ambiente.Url, null, ref resposta);
            return resposta;
        }

        private string Cancela(string cnpj, string numero)
        {
            BeltaroCancelarNfseEnvio envio = Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            string resposta = "";
            // Cancelling passes the certificate, as sending does.
            plugin.BeltaroCancelarNfse(envio, ambiente.Url, ambiente.Certificado, ref resposta);
            return resposta;
        }

        [Fact]
        public void Versao()
        {
            string versao = "";
            plugin.Versao(ref versao);
            // The plugin reports its version as the plain string "8".
            Assert.Equal("8", versao);
        }

        [Fact]
        public void RetornaURLs()
        {
            string producao = "", homologacao = "";
            plugin.RetornaURLs(ref producao, ref homologacao);
            // Only the endings of the two addresses are compared, so the host prefix may vary.
            Assert.EndsWith(".sigbancos.com.br/servico.asmx", producao);
            Assert.EndsWith("teste.sigbancos.com.br/servico.asmx", homologacao);
        }

        [Fact]
        public void EnviarLoteRpsAssinadoDevolveProtocolo()
        {
            string resposta = Envia(Lote("10000000000101", 1));
            // The reply must carry lot 1, a receipt date whose time is midnight and a purely
            // numeric protocol.
            Assert.Matches("<NumeroLote>1</NumeroLote><DataRecebimento>[0-9-]{10}T00:00:00</DataRecebimento><Protocolo>\\d+</Protocolo>", resposta);

            // Um item da lista de serviço desconhecido não vai como 01.01: nada é enviado
            BeltaroEnviarLoteRpsEnvio itemDesconhecido = Lote("10000000000101", 3);
            itemDesconhecido.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = "99.99";
            // The exception leaves Envia, so no reply string is returned for this lot.
            Assert.Throws<ArgumentException>(() => Envia(itemDesconhecido));
        }

        [Fact]
        public void EnviarLoteRpsSincronoNaoImplementado()
        {
            string resposta = "";
            // The synchronous send still fills resposta, so the test can inspect the message it
            // returns instead of an NFS-e.
            plugin.BeltaroEnviarLoteRpsSincrono(Lote("10000000000101", 1), ambiente.Url, ambiente.Certificado, 3, 10, ref resposta);
            Assert.Contains("<EnviarLoteRpsSincronoResposta", resposta);
            Assert.Contains("<MensagemRetorno>", resposta);
        }

        [Fact]
        public void ConsultarLoteRpsDevolveANfse()
        {
            // If the send reply has no Protocolo, Groups[1].Value is empty and the query goes out
            // with an empty protocol.
            string protocolo = Regex.Match(Envia(Lote("10000000000103", 7)), "<Protocolo>(\\d+)</Protocolo>").Groups[1].Value;
            string resposta = ConsultaLote("10000000000103", protocolo);
            // The first NFS-e issued for this new CNPJ is expected to be number 1 and to point
            // back to RPS 7, the first RPS in the lot.
            Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>7</Numero><Serie>E</Serie>", resposta);
        }

        [Fact]
        public void ConsultarNfseRpsDevolveANfseDoRps()
        {
            Envia(Lote("10000000000104", 7));
            // Lote numbers this lot's RPS 7 and 8, so RPS 8 is the second one and its NFS-e should
            // be number 2.
            string resposta = ConsultaRps("10000000000104", "8");
            Assert.Contains("<CompNfse><Nfse><InfNfse><Numero>2</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>8</Numero>", resposta);
        }

        [Fact]
        public void ConsultarNfseDevolveANfseDaFaixa()
        {
            Envia(Lote("10000000000105", 1));
            // This CNPJ has no entry in configurador.xml, so the plugin drops the year from the
            // range: 202600000002 goes out as 00000002. The reply lists NFS-e 2.
            string resposta = ConsultaFaixa("10000000000105", "202600000002", "202600000009");
            Assert.Contains("<ListaNfse><CompNfse><Nfse><InfNfse><Numero>2</Numero>", resposta);
        }

        [Fact]
        public void CancelarNfseDevolveAConfirmacao()
        {
            Envia(Lote("10000000000106", 1));
            // The confirmation must echo the NFS-e number in the same 12-digit form as the
            // request.
            string resposta = Cancela("10000000000106", "202600000002");
            Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>202600000002</Numero>", resposta);
        }

        [Fact]
        public void RpsEnviadoDuasVezesDevolveAMensagemDoServidor()
        {
            Envia(Lote("10000000000102", 1));
            // The second lot starts at 2, so its first RPS repeats RPS 2 from the first lot (1 and
            // 2). The server's E10 message must come through, and no protocol is returned.
            string resposta = Envia(Lote("10000000000102", 2));
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS 2 série E já convertido em NFS-e", resposta);
            Assert.DoesNotContain("<Protocolo>", resposta);
        }

        [Fact]
        public void ConsultasECancelamentoDesconhecidosDevolvemAMensagemDoServidor()
        {
            // CNPJ 10000000000107 never sends a lot, so each query and the cancellation find
            // nothing. Each reply must carry the server's own code and text.
            Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E86</Codigo>", ConsultaLote("10000000000107", "999"));
            Assert.Contains("<Codigo>E4</Codigo><Mensagem>Esse RPS não existe na base de dados</Mensagem>", ConsultaRps("10000000000107", "1"));
            Assert.Contains("<Codigo>E180</Codigo><Mensagem>Nenhuma NFS-e encontrada na faixa informada</Mensagem>", ConsultaFaixa("10000000000107", "202600000001", "202600000009"));
            Assert.Contains("<Codigo>E78</Codigo><Mensagem>NFS-e 1 inexistente</Mensagem>", Cancela("10000000000107", "202600000001"));
        }

        [Fact]
        public void ConversoresTipadosConvertemARespostaDoSigiss()
        {
            string xml = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse Id=\"nfse5\">" +
                         "<Numero>5</Numero><CodigoVerificacao>ABC123</CodigoVerificacao><DataEmissao>2026-12-10T15:30:00</DataEmissao>" +
                         "<ValoresNfse><BaseCalculo>1000</BaseCalculo><ValorLiquidoNfse>993.50</ValorLiquidoNfse></ValoresNfse>" +
                         "<PrestadorServico><Endereco><Endereco>Avenida Paulista</Endereco><Numero>1000</Numero><Uf>SP</Uf><CodigoPais>1058</CodigoPais><Cep>01310100</Cep></Endereco></PrestadorServico>" +
                         "<OrgaoGerador><CodigoMunicipio>3550308</CodigoMunicipio><Uf>SP</Uf></OrgaoGerador>" +
                         "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>" +
                         "<Rps><IdentificacaoRps><Numero>7</Numero><Serie>E</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2026-12-10</DataEmissao><Status>1</Status>" +
                         "<RpsSubstituido><Numero>6</Numero><Serie>E</Serie><Tipo>1</Tipo></RpsSubstituido></Rps><Competencia>2026-12-10</Competencia>" +
                         "<Servico><Valores><ValorServicos>1000</ValorServicos><ValorPis>6.50</ValorPis></Valores><IssRetido>2</IssRetido><ResponsavelRetencao>1</ResponsavelRetencao>" +
                         "<ItemListaServico>01.07</ItemListaServico><Discriminacao>Suporte</Discriminacao><CodigoMunicipio>3550308</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico>" +
                         "<Tomador><RazaoSocial>Example Software Inc.</RazaoSocial><Endereco><Endereco>Main Street</Endereco><CodigoPais>2496</CodigoPais></Endereco></Tomador>" +
                         "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
            nfse_sigiss2.ConsultarNfseRpsResposta lida = (nfse_sigiss2.ConsultarNfseRpsResposta)new XmlSerializer(typeof(nfse_sigiss2.ConsultarNfseRpsResposta)).Deserialize(new StringReader(xml));

            // Item is cast to tcCompNfse; a reply holding another kind of item would throw
            // InvalidCastException here.
            tcInfNfse nfse = ((tcCompNfse)new plugins.plugin_sigiss2().ConverteConsultarNfseRpsResposta(lida).Item).Nfse.InfNfse;
            tcInfDeclaracaoPrestacaoServico dps = nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal("5", nfse.Numero);
            // The address nested in PrestadorServico must end up on EnderecoPrestadorServico, and
            // CodigoPais must become the number 1058.
            Assert.Equal("Avenida Paulista", nfse.EnderecoPrestadorServico.Endereco);
            Assert.Equal(1058, nfse.EnderecoPrestadorServico.CodigoPais);
            Assert.Equal(993.50m, nfse.ValoresNfse.ValorLiquidoNfse);
            // A value present in the XML must also set its Specified flag, or a later serializer
            // would leave it out.
            Assert.True(dps.Servico.Valores.ValorPisSpecified);
            Assert.Equal(6.50m, dps.Servico.Valores.ValorPis);
            Assert.Equal(1, dps.Servico.ResponsavelRetencao);
            Assert.Equal("01.07", dps.Servico.ItemListaServico);
            // Elements absent from the XML, such as the tomador identification and its Uf, must
            // stay null rather than be filled with defaults.
            Assert.Null(dps.Tomador.IdentificacaoTomador);
            Assert.Null(dps.Tomador.Endereco.Uf);
            Assert.Equal("6", dps.Rps.RpsSubstituido.Numero);
        }

        [Fact]
        public void HoraDaRespostaMantemORelogioDe24Horas()
        {
            // A SOAP envelope whose result holds the reply as escaped XML text; this string
            // overload of the converter takes the envelope as it is.
            string resposta = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body><ConsultarNfsePorRpsResponse xmlns=\"http://tempuri.org/\"><ConsultarNfsePorRpsResult>" +
                              "&lt;ConsultarNfseRpsResposta&gt;&lt;CompNfse&gt;&lt;Nfse&gt;&lt;InfNfse&gt;&lt;Numero&gt;3&lt;/Numero&gt;&lt;CodigoVerificacao&gt;X&lt;/CodigoVerificacao&gt;" +
                              "&lt;DataEmissao&gt;2026-12-10T15:30:00&lt;/DataEmissao&gt;&lt;IdentificacaoRps&gt;&lt;Numero&gt;1&lt;/Numero&gt;&lt;Serie&gt;E&lt;/Serie&gt;&lt;/IdentificacaoRps&gt;" +
                              "&lt;/InfNfse&gt;&lt;/Nfse&gt;&lt;/CompNfse&gt;&lt;/ConsultarNfseRpsResposta&gt;</ConsultarNfsePorRpsResult></ConsultarNfsePorRpsResponse></soap:Body></soap:Envelope>";
            // The time 15:30 must come out unchanged, not on a 12-hour clock.
            Assert.Contains("<DataEmissao>2026-12-10T15:30:00</DataEmissao>", new plugins.plugin_sigiss2().ConverteConsultarNfseRpsResposta(resposta));
        }

        [Fact]
        public void MensagemSemElementoObrigatorioERecusadaAntesDoEnvio()
        {
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            // With Protocolo null a required element is missing. Validation must throw first, so
            // localhost port 1 is never contacted.
            envio.ConsultarLoteRpsEnvio.Protocolo = null;
            string resposta = "";
            XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(
                () => plugin.BeltaroConsultarLoteRps(envio, "http://localhost:1/servico.asmx", null, ref resposta));
            // The validation message must name the missing element.
            Assert.Contains("Protocolo", erro.Message);
        }

        [Fact]
        public void FormataNumeroNaoMantemONumeroInteiroESuaAusenciaCortaOAno()
        {
            plugins.plugin_sigiss2 conversor = new plugins.plugin_sigiss2();
            ConsultarNfseFaixaEnvio faixa = Le<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml").ConsultarNfseFaixaEnvio;
            CancelarNfseEnvio cancelamento = Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml").CancelarNfseEnvio;

            // For the sample's own CNPJ, which has no configurador.xml entry, both converters cut
            // the year prefix and return 00000001.
            Assert.Equal("00000001", conversor.ConverteConsultarNfseEnvio(faixa).Faixa.NumeroNfseInicial);
            Assert.Equal("00000001", conversor.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            // PRESTADOR_SEM_CORTE has formataNumero set to nao in the file Ambiente writes, so the
            // same fields keep all 12 digits.
            faixa.Prestador.CpfCnpj.Item = Ambiente.PRESTADOR_SEM_CORTE;
            cancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = Ambiente.PRESTADOR_SEM_CORTE;
            Assert.Equal("202600000001", conversor.ConverteConsultarNfseEnvio(faixa).Faixa.NumeroNfseInicial);
            Assert.Equal("202600000001", conversor.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
        }
    }
}
