/*
 * Signs an XmlDocument in place with the certificate's RSA key, adding one enveloped XML-DSig
 * Signature per matching element, so several Id-bearing matches produce several signatures.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        // Assina cada elemento "tag" que tem o atributo "atributoId" (XML-DSig envelopada, RSA-SHA1, como pede a ABRASF).
        // A assinatura vai logo depois do ancestral mais próximo chamado "tagApos", ou do próprio elemento quando tagApos é null.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagApos, ref XmlDocument doc)
        {
            // Matches are copied out first because the node list is live, and each inserted
            // signature changes the document being enumerated.
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
            {
                if (elemento.HasAttribute(atributoId))
                    elementos.Add(elemento);
            }

            foreach (XmlElement elemento in elementos)
            {
                SignedXml signedXml = new SignedXml(doc);
                signedXml.SigningKey = certificado.GetRSAPrivateKey();
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                // SignedXml resolves "#value" only through attributes named Id, id or ID, so
                // atributoId must be one of those for the digest to find the element.
                Reference reference = new Reference("#" + elemento.GetAttribute(atributoId));
                reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();
                signedXml.SigningKey.Dispose();

                XmlNode apos = elemento;
                // If no ancestor is named tagApos, the walk climbs past the document to null and
                // the insertion below throws.
                while (tagApos != null && apos != null && apos.LocalName != tagApos)
                    apos = apos.ParentNode;

                apos.ParentNode.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), apos);
            }
        }
    }
}
