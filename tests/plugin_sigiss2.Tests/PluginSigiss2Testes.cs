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
        private readonly IPluginSolucao plugin = new plugins.plugin_sigiss2();

        public PluginSigiss2Testes(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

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
            plugin.BeltaroCancelarNfse(envio, ambiente.Url, ambiente.Certificado, ref resposta);
            return resposta;
        }

        [Fact]
        public void Versao()
        {
            string versao = "";
            plugin.Versao(ref versao);
            Assert.Equal("8", versao);
        }

        [Fact]
        public void RetornaURLs()
        {
            string producao = "", homologacao = "";
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.EndsWith(".sigbancos.com.br/servico.asmx", producao);
            Assert.EndsWith("teste.sigbancos.com.br/servico.asmx", homologacao);
        }

        [Fact]
        public void EnviarLoteRpsAssinadoDevolveProtocolo()
        {
            string resposta = Envia(Lote("10000000000101", 1));
            Assert.Matches("<NumeroLote>1</NumeroLote><DataRecebimento>[0-9-]{10}T00:00:00</DataRecebimento><Protocolo>\\d+</Protocolo>", resposta);
        }

        [Fact]
        public void EnviarLoteRpsSincronoNaoImplementado()
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(Lote("10000000000101", 1), ambiente.Url, ambiente.Certificado, 3, 10, ref resposta);
            Assert.Contains("<EnviarLoteRpsSincronoResposta", resposta);
            Assert.Contains("<MensagemRetorno>", resposta);
        }

        [Fact]
        public void ConsultarLoteRpsDevolveANfse()
        {
            string protocolo = Regex.Match(Envia(Lote("10000000000103", 7)), "<Protocolo>(\\d+)</Protocolo>").Groups[1].Value;
            string resposta = ConsultaLote("10000000000103", protocolo);
            Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>7</Numero><Serie>E</Serie>", resposta);
        }

        [Fact]
        public void ConsultarNfseRpsDevolveANfseDoRps()
        {
            Envia(Lote("10000000000104", 7));
            string resposta = ConsultaRps("10000000000104", "8");
            Assert.Contains("<CompNfse><Nfse><InfNfse><Numero>2</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>8</Numero>", resposta);
        }

        [Fact]
        public void ConsultarNfseDevolveANfseDaFaixa()
        {
            Envia(Lote("10000000000105", 1));
            string resposta = ConsultaFaixa("10000000000105", "202600000002", "202600000009");
            Assert.Contains("<ListaNfse><CompNfse><Nfse><InfNfse><Numero>2</Numero>", resposta);
        }

        [Fact]
        public void CancelarNfseDevolveAConfirmacao()
        {
            Envia(Lote("10000000000106", 1));
            string resposta = Cancela("10000000000106", "202600000002");
            Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>202600000002</Numero>", resposta);
        }

        [Fact]
        public void RpsEnviadoDuasVezesDevolveAMensagemDoServidor()
        {
            Envia(Lote("10000000000102", 1));
            string resposta = Envia(Lote("10000000000102", 2));
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS 2 série E já convertido em NFS-e", resposta);
            Assert.DoesNotContain("<Protocolo>", resposta);
        }

        [Fact]
        public void ConsultasECancelamentoDesconhecidosDevolvemAMensagemDoServidor()
        {
            Assert.Contains("<Codigo>E4</Codigo><Mensagem>Esse RPS não existe na base de dados</Mensagem>", ConsultaRps("10000000000107", "1"));
            Assert.Contains("<Codigo>E78</Codigo><Mensagem>NFS-e 1 inexistente</Mensagem>", Cancela("10000000000107", "202600000001"));
        }

        [Fact]
        public void MensagemSemElementoObrigatorioERecusadaAntesDoEnvio()
        {
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            envio.ConsultarLoteRpsEnvio.Protocolo = null;
            string resposta = "";
            XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(
                () => plugin.BeltaroConsultarLoteRps(envio, "http://localhost:1/servico.asmx", null, ref resposta));
            Assert.Contains("Protocolo", erro.Message);
        }

        [Fact]
        public void FormataNumeroNaoMantemONumeroInteiroESuaAusenciaCortaOAno()
        {
            plugins.plugin_sigiss2 conversor = new plugins.plugin_sigiss2();
            ConsultarNfseFaixaEnvio faixa = Le<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml").ConsultarNfseFaixaEnvio;
            CancelarNfseEnvio cancelamento = Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml").CancelarNfseEnvio;

            Assert.Equal("00000001", conversor.ConverteConsultarNfseEnvio(faixa).Faixa.NumeroNfseInicial);
            Assert.Equal("00000001", conversor.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            faixa.Prestador.CpfCnpj.Item = Ambiente.PRESTADOR_SEM_CORTE;
            cancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = Ambiente.PRESTADOR_SEM_CORTE;
            Assert.Equal("202600000001", conversor.ConverteConsultarNfseEnvio(faixa).Faixa.NumeroNfseInicial);
            Assert.Equal("202600000001", conversor.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
        }
    }
}
