/*
 * Sets up the environment shared by the plugin tests. It starts a ServidorSigiss on a free
 * loopback port and exposes the matching service URL. It creates a self-signed certificate for the
 * calls that pass one. It writes a configurador.xml into the test output folder with one Prestador
 * whose formataNumero complement is nao. Dispose stops the server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using sigiss;

namespace plugin_sigiss2.Tests
{
    // O substituto do SigISS numa porta livre, um certificado autoassinado e um configurador.xml com um prestador "nao"
    public class Ambiente : IDisposable
    {
        public const string PRESTADOR_SEM_CORTE = "99888777000166";

        public readonly string Url;
        public readonly X509Certificate2 Certificado;
        private readonly ServidorSigiss servidor;

        public Ambiente()
        {
            // Port 0 lets the operating system pick an unused port; the listener only serves to
            // read that number and is stopped before the server binds it.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor = new ServidorSigiss("http://localhost:" + porta + "/");
            servidor.Inicia();
            Url = "http://localhost:" + porta + "/servico.asmx";

            CertificateRequest pedido = new CertificateRequest("CN=Prestador Teste", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity starts a day back, so the certificate is already valid the moment it is
            // created.
            Certificado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "configurador.xml"),
                              "<Configurador><Prestador CpfCnpj=\"" + PRESTADOR_SEM_CORTE + "\"><Complemento Nome=\"formataNumero\">nao</Complemento></Prestador></Configurador>");
        }

        public void Dispose()
        {
            servidor.Para();
        }
    }
}
