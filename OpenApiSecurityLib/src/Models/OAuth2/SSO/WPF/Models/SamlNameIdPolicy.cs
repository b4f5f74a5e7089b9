/*
 * Builds the samlp:NameIDPolicy child of an AuthnRequest. The AllowCreate attribute is always
 * written as "true" or "false", and the text content is set only when NameId is non-empty.
 */
using System.Xml;

namespace OpenApiSecurityLib.Models.OAuth2.SSO.WPF.Models
{
    public class SamlNameIdPolicy
    {
        private string NameId { get; set; }
        private bool AllowCreate { get; set; }

        public XmlElement ToXml(XmlDocument document)
        {
            XmlElement nameIdPolicyElement = document.CreateElement("samlp", "NameIDPolicy",
                "urn:oasis:names:tc:SAML:2.0:protocol");

            nameIdPolicyElement.SetAttribute("AllowCreate", AllowCreate ? "true" : "false");
            if (!string.IsNullOrEmpty(NameId)) {
                nameIdPolicyElement.InnerText = NameId;
            }

            return nameIdPolicyElement;
        }
    }
}
