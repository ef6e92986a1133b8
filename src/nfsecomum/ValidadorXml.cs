/*
 * Validates a loaded XmlDocument against one XSD from the executable's folder. It logs each
 * problem and then throws once with all messages combined.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public static class ValidadorXml
    {
        // Valida o documento contra o esquema da pasta do programa; um documento inválido não segue
        public static void ValidaXML(string nameSpace, string arquivoXsd, XmlDocument doc)
        {
            string erros = "";
            doc.Schemas = new XmlSchemaSet();
            doc.Schemas.Add(nameSpace, Path.Combine(AppContext.BaseDirectory, arquivoXsd));
            // With a handler, validation carries on past each issue. Warnings also land here and
            // make the call throw.
            doc.Validate((sender, e) =>
            {
                Log.WriteLine("Erro de validação (" + arquivoXsd + "): " + e.Message);
                erros += e.Message + "\r\n";
            });

            if (erros != "")
                throw new XmlSchemaValidationException("XML inválido conforme " + arquivoXsd + ":\r\n" + erros);
        }
    }
}
