/*
 * Reads configurador.xml beside the executable on every call and scans its Prestador elements by
 * CpfCnpj attribute. A missing file or no match yields an empty string, while a malformed file
 * lets XmlDocument.Load throw.
 */
using System;
using System.IO;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Valor do complemento do prestador no configurador.xml da pasta do programa, ou "" quando não há
        public static string BuscaComplementosConfigurador(string cpfCnpj, string complemento)
        {
            string arquivo = Path.Combine(AppContext.BaseDirectory, "configurador.xml");
            if (!File.Exists(arquivo))
                return "";

            XmlDocument doc = new XmlDocument();
            doc.Load(arquivo);
            foreach (XmlElement prestador in doc.GetElementsByTagName("Prestador"))
            {
                if (prestador.GetAttribute("CpfCnpj") != cpfCnpj)
                    continue;

                foreach (XmlElement valor in prestador.GetElementsByTagName("Complemento"))
                {
                    // The first Complemento with a matching Nome wins, and later duplicates are
                    // ignored.
                    if (valor.GetAttribute("Nome") == complemento)
                        return valor.InnerText;
                }
            }
            return "";
        }
    }
}
