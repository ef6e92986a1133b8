/*
 * Plain classes mapped by XmlSerializer describe the integrator's XML. The Beltaro* envelopes each
 * wrap one request, the *Resposta classes carry replies, and the tc* classes are shared building
 * blocks. Public fields become child elements of the same name unless an attribute says otherwise.
 * Optional value fields come with an ignored bool ...Specified flag: XmlSerializer writes the
 * element only when the flag is true and sets it true when the element is read. Null reference
 * fields are simply omitted.
 */
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    // Envios do integrador, lidos do XML de entrada

    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// The array is unwrapped, so each ComplementoServicos element sits directly beside
        /// EnviarLoteRpsEnvio with no container element.
        /// </summary>
        [XmlElement("ComplementoServicos")]
        public tcComplementoServico[] ComplementoServicos;
    }

    public class tcComplementoServico
    {
        public tcDadosServico Servico;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// A plain int is always written, as 0 when unset, and nothing here checks it against the
        /// ListaRps length.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Serialized as a ListaRps container holding one Rps element per entry. IsNullable=false
        /// keeps null entries from being written with xsi:nil.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// The element name comes from ItemElementName. For example, Item "11222333000181" with
        /// ItemElementName Cnpj is written as a Cnpj element holding those digits. On read, the tag
        /// found sets ItemElementName.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// Defaults to Cnpj, the first enum value, when never set.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// Kept out of generated schemas. It only selects the tag in tcCpfCnpj.
    /// </summary>
    [XmlType(IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        /// <summary>
        /// DataType date writes only the calendar part as yyyy-MM-dd and drops any time of day.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// Null Intermediario or ConstrucaoCivil references are left out of the output entirely.
        /// </summary>
        public tcDadosIntermediario Intermediario;
        public tcDadosConstrucaoCivil ConstrucaoCivil;
        /// <summary>
        /// sbyte limits these codes to -128..127. They are always written, as 0 if unset, except
        /// RegimeEspecialTributacao when its flag is false.
        /// </summary>
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    public class tcInfRps
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// Same shape as IdentificacaoRps; it stays null and is omitted when the input has no
        /// RpsSubstituido.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        /// <summary>
        /// A value type has no null, so the flag alone decides output: CodigoCnae 0 with
        /// CodigoCnaeSpecified false produces no element.
        /// </summary>
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// CodigoMunicipio and ExigibilidadeISS have no flag and are always written.
        /// </summary>
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// Only ValorServicos is unconditional. Every other value is written only when its flag is
        /// true, so ValorPis 10.50 with ValorPisSpecified false produces no ValorPis element.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// The address municipality code depends on its flag, whereas the string fields are omitted
        /// only when null.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// Unlike the string CodigoPais in tcDadosServico, this is a short and is always written.
        /// </summary>
        public short CodigoPais;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    /// <summary>
    /// These classes are empty, so a non-null instance writes an empty element, and any children in
    /// the input are skipped on read.
    /// </summary>
    public class tcDadosIntermediario
    {
    }

    public class tcDadosConstrucaoCivil
    {
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        /// <summary>
        /// Pagina is text, so deserialization applies no numeric check to it.
        /// </summary>
        public string Pagina;
    }

    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        /// <summary>
        /// Becomes an attribute of InfPedidoCancelamento, like the Id on tcLoteRps and tcInfRps.
        /// </summary>
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// Omitted unless CodigoCancelamentoSpecified is true.
        /// </summary>
        public sbyte CodigoCancelamento;
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    // Respostas do integrador, montadas pelos conversores

    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Declared object[], so entries of any type can be stored. ItemsElementName is a separate
        /// array over the four names in ItemsChoiceType3.
        /// </summary>
        public object[] Items;
        public ItemsChoiceType3[] ItemsElementName;
    }

    public enum ItemsChoiceType3
    {
        DataRecebimento,
        ListaMensagemRetorno,
        NumeroLote,
        Protocolo,
    }

    public class ListaMensagemRetorno
    {
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    public class ListaMensagemRetornoLote
    {
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    /// <summary>
    /// Unlike tcMensagemRetorno, each message names the RPS it concerns and carries no Correcao.
    /// </summary>
    public class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    public class ConsultarLoteRpsResposta
    {
        public sbyte Situacao;
        /// <summary>
        /// Declared object, leaving its content to whoever builds the reply.
        /// </summary>
        public object Item;
    }

    public class ConsultarLoteRpsRespostaListaNfse
    {
        public tcCompNfse[] CompNfse;
    }

    public class ConsultarNfseRpsResposta
    {
        public object Item;
    }

    public class ConsultarNfseFaixaResposta
    {
        public object Item;
    }

    public class ConsultarNfseFaixaRespostaListaNfse
    {
        public tcCompNfse[] CompNfse;
    }

    public class CancelarNfseResposta
    {
        public object Item;
    }

    public class tcCancelamentoNfse
    {
        /// <summary>
        /// With no XmlAttribute, versao is written as a child element rather than an attribute, as
        /// in tcNfse.
        /// </summary>
        public string versao;
        public tcConfirmacaoCancelamento Confirmacao;
    }

    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        /// <summary>
        /// Without a DataType, the DateTime is written as a full dateTime that includes the time of
        /// day.
        /// </summary>
        public DateTime DataHora;
    }

    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    public class tcNfse
    {
        public string versao;
        public tcInfNfse InfNfse;
    }

    public class tcInfNfse
    {
        /// <summary>
        /// Unlike tcInfRps.Id, this Id has no XmlAttribute and is written as an element.
        /// </summary>
        public string Id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public string OutrasInformacoes;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        public bool ValorCreditoSpecified;
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        public bool AliquotaSpecified;
        public decimal ValorIss;
        public bool ValorIssSpecified;
        /// <summary>
        /// ValorLiquidoNfse has no flag, while BaseCalculo, Aliquota and ValorIss each sit beside a
        /// Specified field.
        /// </summary>
        public decimal ValorLiquidoNfse;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }
}
