/*
 * Builds a samlp:Extensions element whose content is a fixed XML fragment.
 */
using System.Xml;

namespace OpenApiSecurityLib.Models
{
    public class SamlExtensions
    {
        public XmlElement ToXml(XmlDocument document)
        {
            XmlElement samlExtensions = document.CreateElement("samlp", "Extensions",  "urn:oasis:names:tc:SAML:2.0:protocol" );
            // Setting InnerXml parses the fragment and replaces any existing children.
            samlExtensions.InnerXml = "<Token><TransactionSigningAuthentication /></Token>";
            return samlExtensions;
        }
    }
}
