// Substituto (stand-in) do web service SigISS da prefeitura (servico.asmx): não é o servidor real.
// Atende por SOAP 1.2 as cinco operações que o plugin_sigiss2 usa, com o estado em memória.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace sigiss
{
    public class ServidorSigiss
    {
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

        private class Nota
        {
            public string Prestador, RpsNumero, RpsSerie, RpsTipo, CodigoVerificacao, InfDeclaracaoPrestacaoServico, ValoresNfse, PrestadorServico;
            public long Numero;
            public DateTime DataEmissao;
            public bool Cancelada;
        }

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Notes and lots live only in these in-memory lists, so a restart empties them and
        /// protocol numbers count from 1 again; the real SigISS service keeps issued NFS-e across
        /// restarts.
        /// </summary>
        private readonly List<Nota> notas = new List<Nota>();
        private readonly List<List<Nota>> lotes = new List<List<Nota>>();

        public ServidorSigiss(string prefixo)
        {
            listener.Prefixes.Add(prefixo);
        }

        public void Inicia()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext contexto;
                    try { contexto = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    Atende(contexto);
                }
            }) { IsBackground = true }.Start();
        }

        public void Para()
        {
            listener.Stop();
        }

        private void Atende(HttpListenerContext contexto)
        {
            string saida;
            try
            {
                if (!contexto.Request.Url.AbsolutePath.EndsWith("/servico.asmx"))
                {
                    contexto.Response.StatusCode = 404;
                    saida = "";
                }
                else
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.Load(contexto.Request.InputStream);
                    XmlElement corpo = (XmlElement)envelope.GetElementsByTagName("Body", "*")[0];
                    string operacao = corpo.FirstChild.LocalName;

                    XmlDocument msg = new XmlDocument();
                    msg.PreserveWhitespace = true;
                    msg.LoadXml(envelope.GetElementsByTagName("nfseDadosMsg", "*")[0].InnerText);

                    string resposta;
                    lock (notas)
                        resposta = Processa(operacao, msg);

                    saida = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" +
                            "<" + operacao + "Response xmlns=\"http://tempuri.org/\"><" + operacao + "Result>" +
                            resposta.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") +
                            "</" + operacao + "Result></" + operacao + "Response></soap:Body></soap:Envelope>";
                    contexto.Response.ContentType = "application/soap+xml; charset=utf-8";
                }
            }
            catch (Exception ex)
            {
                contexto.Response.StatusCode = 500;
                saida = ex.Message;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(saida);
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private string Processa(string operacao, XmlDocument msg)
        {
            string prestador = Texto(msg, "CpfCnpj");
            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    return RecepcionarLoteRps(msg, prestador);
                case "ConsultarLoteRps":
                    int protocolo;
                    if (!int.TryParse(Texto(msg, "Protocolo"), out protocolo) || protocolo < 1 || protocolo > lotes.Count)
                        return Erro("ConsultarLoteRpsResposta", "E86", "Número do protocolo de recebimento do lote inexistente na base de dados");
                    return string.Concat(lotes[protocolo - 1].Select(CompNfse));
                case "ConsultarNfsePorRps":
                    Nota nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.RpsNumero == Texto(msg, "Numero") &&
                                                         n.RpsSerie == Texto(msg, "Serie") && n.RpsTipo == Texto(msg, "Tipo"));
                    if (nota == null)
                        return Erro("ConsultarNfseRpsResposta", "E4", "Esse RPS não existe na base de dados");
                    return "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\">" + CompNfse(nota) + "</ConsultarNfseRpsResposta>";
                case "ConsultarNfsePorFaixa":
                    long inicial = Numero(Texto(msg, "NumeroNfseInicial"));
                    string textoFinal = Texto(msg, "NumeroNfseFinal");
                    long final = textoFinal == "" ? inicial : Numero(textoFinal);
                    List<Nota> faixa = notas.Where(n => n.Prestador == prestador && n.Numero >= inicial && n.Numero <= final).ToList();
                    if (faixa.Count == 0)
                        return Erro("ConsultarNfseFaixaResposta", "E180", "Nenhuma NFS-e encontrada na faixa informada");
                    return string.Concat(faixa.Select(CompNfse));
                case "CancelaNota":
                    return CancelaNota(msg, prestador);
                default:
                    throw new InvalidOperationException("Operação desconhecida: " + operacao);
            }
        }

        private string RecepcionarLoteRps(XmlDocument msg, string prestador)
        {
            if (!AssinaturasValidas(msg))
                return Erro("EnviarLoteRpsResposta", "E160", "Assinatura digital inválida");

            List<Nota> lote = new List<Nota>();
            string mensagens = "";
            foreach (XmlElement inf in msg.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*"))
            {
                XmlElement rps = (XmlElement)inf.GetElementsByTagName("IdentificacaoRps", "*")[0];
                Nota nota = new Nota
                {
                    Prestador = prestador,
                    RpsNumero = Texto(rps, "Numero"),
                    RpsSerie = Texto(rps, "Serie"),
                    RpsTipo = Texto(rps, "Tipo"),
                    CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper(),
                    InfDeclaracaoPrestacaoServico = inf.OuterXml,
                    ValoresNfse = ValoresNfse(inf),
                    PrestadorServico = "<PrestadorServico><IdentificacaoPrestador>" + inf.GetElementsByTagName("Prestador", "*")[0].InnerXml +
                                       "</IdentificacaoPrestador></PrestadorServico>",
                    DataEmissao = DateTime.Now,
                };
                if (notas.Any(n => n.Prestador == prestador && n.RpsNumero == nota.RpsNumero && n.RpsSerie == nota.RpsSerie && n.RpsTipo == nota.RpsTipo))
                    mensagens += Mensagem("E10", "RPS " + nota.RpsNumero + " série " + nota.RpsSerie + " já convertido em NFS-e");
                lote.Add(nota);
            }
            if (mensagens != "")
                return "<EnviarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + mensagens + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";

            foreach (Nota nota in lote)
            {
                nota.Numero = notas.Where(n => n.Prestador == prestador).Select(n => n.Numero).DefaultIfEmpty(0).Max() + 1;
                notas.Add(nota);
            }
            lotes.Add(lote);
            return "<EnviarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><NumeroLote>" + Texto(msg, "NumeroLote") + "</NumeroLote>" +
                   "<DataRecebimento>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                   "<Protocolo>" + lotes.Count + "</Protocolo></EnviarLoteRpsResposta>";
        }

        private string CancelaNota(XmlDocument msg, string prestador)
        {
            if (!AssinaturasValidas(msg))
                return Erro("CancelarNfseResposta", "E160", "Assinatura digital inválida");

            long numero = Numero(Texto(msg, "Numero"));
            Nota nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Numero == numero);
            if (nota == null)
                return Erro("CancelarNfseResposta", "E78", "NFS-e " + numero + " inexistente");
            if (nota.Cancelada)
                return Erro("CancelarNfseResposta", "E79", "NFS-e " + numero + " já está cancelada");

            nota.Cancelada = true;
            return "<CancelarNfseResposta xmlns=\"" + NAMESPACE + "\"><NfseCancelamento><Confirmacao><Pedido>" +
                   msg.GetElementsByTagName("InfPedidoCancelamento", "*")[0].OuterXml +
                   "</Pedido><DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHora></Confirmacao></NfseCancelamento></CancelarNfseResposta>";
        }

        private static bool AssinaturasValidas(XmlDocument msg)
        {
            foreach (XmlElement assinatura in msg.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml signedXml = new SignedXml(msg);
                signedXml.LoadXml(assinatura);
                try
                {
                    if (!signedXml.CheckSignature())
                        return false;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    return false;
                }
            }
            return true;
        }

        private static string CompNfse(Nota nota)
        {
            return "<CompNfse xmlns=\"" + NAMESPACE + "\"><Nfse versao=\"2.03\"><InfNfse Id=\"nfse" + nota.Numero + "\">" +
                   "<Numero>" + nota.Numero + "</Numero>" +
                   "<CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao>" +
                   "<DataEmissao>" + nota.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataEmissao>" +
                   nota.ValoresNfse + nota.PrestadorServico +
                   "<DeclaracaoPrestacaoServico>" + nota.InfDeclaracaoPrestacaoServico + "</DeclaracaoPrestacaoServico>" +
                   "</InfNfse></Nfse></CompNfse>";
        }

        // Valores da NFS-e calculados dos Valores do RPS pelas regras da ABRASF; valor não enviado conta como zero.
        private static string ValoresNfse(XmlElement inf)
        {
            decimal baseCalculo = Valor(inf, "ValorServicos") - Valor(inf, "ValorDeducoes") - Valor(inf, "DescontoIncondicionado");
            string aliquota = Texto(inf, "Aliquota");
            decimal valorIss = Texto(inf, "ValorIss") != "" ? Valor(inf, "ValorIss") : Math.Round(baseCalculo * Valor(inf, "Aliquota") / 100, 2);
            decimal valorLiquido = Valor(inf, "ValorServicos") - Valor(inf, "ValorPis") - Valor(inf, "ValorCofins") - Valor(inf, "ValorInss") -
                                   Valor(inf, "ValorIr") - Valor(inf, "ValorCsll") - Valor(inf, "OutrasRetencoes") -
                                   Valor(inf, "DescontoIncondicionado") - Valor(inf, "DescontoCondicionado") -
                                   (Texto(inf, "IssRetido") == "1" ? valorIss : 0);
            return "<ValoresNfse><BaseCalculo>" + Decimal2(baseCalculo) + "</BaseCalculo>" +
                   (aliquota != "" ? "<Aliquota>" + aliquota + "</Aliquota>" : "") +
                   "<ValorIss>" + Decimal2(valorIss) + "</ValorIss>" +
                   "<ValorLiquidoNfse>" + Decimal2(valorLiquido) + "</ValorLiquidoNfse></ValoresNfse>";
        }

        private static decimal Valor(XmlElement inf, string nome)
        {
            string texto = Texto(inf, nome);
            return texto == "" ? 0 : decimal.Parse(texto, CultureInfo.InvariantCulture);
        }

        private static string Decimal2(decimal valor)
        {
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Erro(string resposta, string codigo, string mensagem)
        {
            return "<" + resposta + " xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + Mensagem(codigo, mensagem) + "</ListaMensagemRetorno></" + resposta + ">";
        }

        private static string Mensagem(string codigo, string mensagem)
        {
            return "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>Verifique os dados enviados</Correcao></MensagemRetorno>";
        }

        private static long Numero(string texto)
        {
            long numero;
            return long.TryParse(texto, out numero) ? numero : -1;
        }

        private static string Texto(XmlNode no, string nome)
        {
            XmlNodeList lista = no is XmlDocument ? ((XmlDocument)no).GetElementsByTagName(nome, "*") : ((XmlElement)no).GetElementsByTagName(nome, "*");
            return lista.Count > 0 ? lista[0].InnerText.Trim() : "";
        }
    }
}
