/*
 * Builds a SAML 2.0 LogoutRequest for one user. The constructor fixes the ID, the version, the UTC
 * issue time, an empty Issuer and the NameID built from the user id. Destination and Issuer.Name
 * can be set afterwards. ToXml writes the attributes that are set and then appends the Issuer and
 * NameID children.
 */
using System;
using System.Text;
using System.Xml;

namespace OpenApiSecurityLib.Models
{
    class SamlLogOutRequest
    {
        private string Id { get; set; }
        private SamlNameId UserId { get; set; }
        private string Version { get; set; }
        private DateTime IssueInstant { get; set; }
        public string Destination { get; set; }
        public SamlIssuer Issuer { get; private set; }
        
        public SamlLogOutRequest(string userId)
        {
            // The underscore prefix keeps the ID a valid xs:ID even when the GUID starts with a
            // digit.
            Id = $"_{System.Guid.NewGuid()}";
            IssueInstant = DateTime.UtcNow;
            Version = "2.0";
            Issuer = new SamlIssuer();
            UserId = new SamlNameId(userId);
        }

        public string ToStringXml()
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            XmlElement xml = ToXml(doc);
            doc.AppendChild(xml);
            return xml.OuterXml;
        }
        
        /// <summary>
        /// Issuer is appended before NameID because the SAML schema places Issuer first in a
        /// request. Swapping the two appends would break schema order.
        /// </summary>
        public XmlElement ToXml(XmlDocument document)
        {
            XmlElement xml = document.CreateElement("samlp", "LogoutRequest", "urn:oasis:names:tc:SAML:2.0:protocol");

            if (!String.IsNullOrEmpty(Id)) {
                xml.SetAttribute("ID", Id);
            }

            if (!String.IsNullOrEmpty(Version)) {
                xml.SetAttribute("Version", Version);
            }

            if (IssueInstant != DateTime.MinValue) {
                xml.SetAttribute("IssueInstant", ToDateTimeString(IssueInstant));
            }

            if (!String.IsNullOrEmpty(Destination)) {
                xml.SetAttribute("Destination", Destination);
            }

            if (Issuer != null) {
                xml.AppendChild(Issuer.ToXml(document));
            }
            
            if (Issuer != null) {
                xml.AppendChild(UserId.ToXml(document));
            }

            return xml;
        }

        /// <summary>
        /// Produces the xs:dateTime form with whole seconds. Appending "Z" is correct because
        /// IssueInstant comes from UtcNow.
        /// </summary>
        private static string ToDateTimeString(DateTime dt)
        {
            var sb = new StringBuilder();
            sb.Append(dt.ToString("s"));
            sb.Append("Z");
            return sb.ToString();
        }
    }
}
