/*
 * Builds the saml:NameID element that identifies the user in a LogoutRequest. The value is fixed
 * by the constructor.
 */
using System;
using System.Xml;

namespace OpenApiSecurityLib.Models
{
    public class SamlNameId
    {
        public readonly string _name;

        public SamlNameId(string name)
        {
            _name = name;
        }

        public XmlElement ToXml(XmlDocument document)
        {
            XmlElement nameIdElement = document.CreateElement("saml", "NameID", "urn:oasis:names:tc:SAML:2.0:assertion");
            // A null or empty name yields an empty NameID element, not an error.
            if (!String.IsNullOrEmpty(_name)) {
                nameIdElement.InnerText = _name;
            }            
            return nameIdElement;
        }
    }
}
