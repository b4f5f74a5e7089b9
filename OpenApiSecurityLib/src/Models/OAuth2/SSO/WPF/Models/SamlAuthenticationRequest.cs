/*
 * Builds a SAML 2.0 AuthnRequest as an XML element or string. The constructor fills in the ID, the
 * version, the UTC issue time and empty Issuer and NameIDPolicy children. A caller can then set
 * Destination, AssertionConsumerServiceUrl and Issuer.Name. ToXml writes an attribute only when
 * its value is set, except for ForceAuthn and IsPassive, which are always written. It then appends
 * the Issuer, Extensions and NameIDPolicy children when they are not null.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace OpenApiSecurityLib.Models.OAuth2.SSO.WPF.Models
{
    public class SamlAuthenticationRequest
    {
        private string Id { get; set; }
        private string Version { get; set; }
        private DateTime IssueInstant { get; set; }
        public string Destination { get; set; }
        private bool ForceAuthn { get; set; }
        private bool IsPassive { get; set; }
        private int AssertionConsumerServiceIndex { get; set; }
        public string AssertionConsumerServiceUrl { get; set; }
        private int AttributeConsumingServiceIndex { get; set; }
        private string ProtocolBinding { get; set; }
        private string ProviderName { get; set; }
        private SamlNameIdPolicy NameIdPolicy { get; set; }
        public SamlIssuer Issuer { get; private set; }
        private SamlExtensions Extensions { get; set; }

        public SamlAuthenticationRequest()
        {
            // The SAML ID is an xs:ID, which must not start with a digit. A GUID can start with
            // one, so the underscore keeps the value valid.
            Id = $"_{System.Guid.NewGuid()}";
            Version = "2.0";
            IssueInstant = DateTime.UtcNow;
            // A value of -1 means not set. ToXml writes the two index attributes only when they
            // are 0 or greater.
            AssertionConsumerServiceIndex = -1;
            AttributeConsumingServiceIndex = -1;
            Issuer = new SamlIssuer();
            NameIdPolicy = new SamlNameIdPolicy();
        }

        /// <summary>
        /// The element is added to the document as its root before serialising. OuterXml of the
        /// element gives only the markup, with no XML declaration.
        /// </summary>
        public string ToStringXml()
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            XmlElement xml = ToXml(doc);
            doc.AppendChild(xml);
            return xml.OuterXml;
        }

        public XmlElement ToXml(XmlDocument document)
        {
            XmlElement xml = document.CreateElement("samlp", "AuthnRequest",
                "urn:oasis:names:tc:SAML:2.0:protocol");

            if (!String.IsNullOrEmpty(Id)) {
                xml.SetAttribute("ID", Id);
            }

            if (!String.IsNullOrEmpty(Version)) {
                xml.SetAttribute("Version", Version);
            }

            // DateTime.MinValue counts as unset, so the attribute is left out. The constructor
            // always sets UtcNow, so the attribute is normally present.
            if (IssueInstant != DateTime.MinValue) {
                xml.SetAttribute("IssueInstant", ToDateTimeString(IssueInstant));
            }

            if (!String.IsNullOrEmpty(Destination)) {
                xml.SetAttribute("Destination", Destination);
            }

            // Both flags are written as lowercase "true" or "false", the xs:boolean form.
            // bool.ToString would give "True".
            xml.SetAttribute("ForceAuthn", ForceAuthn ? "true" : "false");
            xml.SetAttribute("IsPassive", IsPassive ? "true" : "false");

            if (!String.IsNullOrEmpty(ProtocolBinding)) {
                xml.SetAttribute("ProtocolBinding", ProtocolBinding);
            }

            // InvariantCulture keeps the number free of culture-specific formatting.
            if (AssertionConsumerServiceIndex >= 0) {
                xml.SetAttribute("AssertionConsumerServiceIndex",
                    AssertionConsumerServiceIndex.ToString(CultureInfo.InvariantCulture));
            }

            if (!String.IsNullOrEmpty(AssertionConsumerServiceUrl)) {
                xml.SetAttribute("AssertionConsumerServiceURL", AssertionConsumerServiceUrl);
            }

            if (AttributeConsumingServiceIndex >= 0) {
                xml.SetAttribute("AttributeConsumingServiceIndex",
                    AttributeConsumingServiceIndex.ToString(CultureInfo.InvariantCulture));
            }

            if (!String.IsNullOrEmpty(ProviderName)) {
                xml.SetAttribute("ProviderName", ProviderName);
            }

            // The children are appended in the order Issuer, Extensions, NameIDPolicy. This
            // follows the sequence the SAML schema requires for AuthnRequest, so reordering these
            // blocks would produce a request that fails schema validation.
            if (Issuer != null) {
                xml.AppendChild(Issuer.ToXml(document));
            }

            if (Extensions != null) {
                xml.AppendChild(Extensions.ToXml(document));
            }

            if (NameIdPolicy != null) {
                xml.AppendChild(NameIdPolicy.ToXml(document));
            }


            return xml;
        }

        /// <summary>
        /// The "s" format gives the sortable form with seconds and drops fractional seconds. The
        /// "Z" suffix is correct only because the caller passes a UTC time (UtcNow).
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
