/*
 * Builds the saml:Issuer element, in the assertion namespace. The text is taken from Name when
 * Name is non-empty.
 */
using System;
using System.Xml;

namespace OpenApiSecurityLib.Models
{
    public class SamlIssuer
    {
        /// <summary>
        /// The getter is private, so callers can set the issuer name but can only read it back
        /// through the XML.
        /// </summary>
        public string Name { private get; set; }

        public XmlElement ToXml(XmlDocument document)
        {
            XmlElement issuerElement = document.CreateElement("saml", "Issuer", "urn:oasis:names:tc:SAML:2.0:assertion");
            if (!String.IsNullOrEmpty(this.Name)) {
                issuerElement.InnerText = Name;
            }            
            return issuerElement;
        }
    }
}
