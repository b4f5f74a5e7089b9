/*
 * Describes one OpenAPI endpoint in a ServicesGroup → Service → EndPoint tree and derives its
 * URLs. The constructor sorts the given parameter list in place, required parameters first and
 * then by label, before storing it. CompleteUrl and BaseUrlWithOperation are built on first read
 * from the parent chain and then cached in fields. ParentService and its ParentServiceGroup must
 * therefore be set before either URL is read.
 */
using System.Collections.Generic;
using ZenreVex.Application.CTP.MVP.DynamicControl;

namespace ZenreVex.Application.CTP.ServiceModel
{

    public class EndPoint
    {
        private string baseUrl = string.Empty;
        private string completeUrl = string.Empty;

        public EndPoint(Service parentService, string uniqueKey, HttpVerb endpointType, 
            string endpointUrl, string description, List<Parameter> parameters, List<string> columns, string endpointVersion, string uniquePropertyID, List<string> fieldGroups,string endPointKey)
        {
            this.ParentService = parentService;
            this.UniqueKey = uniqueKey;
            this.EndPointType = endpointType;
            this.EndPointUrl = endpointUrl;
            this.Description = description;
            // The sort reorders the caller's list itself, and that same list object is then stored
            // as Parameters.
            parameters.Sort(new ParameterComparer());
            this.Parameters = parameters;
            this.Columns = columns;
            this.EndpointVersion = endpointVersion;
            this.UniquePropertyID = uniquePropertyID;
            this.FieldGroups = fieldGroups;
            this.EndPointKey = endPointKey;
        }

        public Service ParentService { get; private set; }

        public string UniqueKey { get; private set; }

        public HttpVerb EndPointType { get; private set; }

        public string EndPointUrl { get; private set; }

        public string Description { get; private set; }

        public IList<Parameter> Parameters { get; private set; }

        public IList<string> Columns { get; private set; }

        public string EndpointVersion { get; private set; }

        public string UniquePropertyID { get; private set; }

        public IList<string> FieldGroups { get; private set; }

        public string CompleteUrl
        {
            get
            {
                // An empty field means the value has not been computed yet; GetCompleteUrl always
                // returns at least "/openapi/", so the value is computed once.
                if (string.IsNullOrEmpty(this.completeUrl))
                {
                    this.completeUrl = this.GetCompleteUrl();
                }

                return this.completeUrl;
            }
        }

        public string BaseUrlWithOperation
        {
            get
            {
                if (string.IsNullOrEmpty(this.baseUrl))
                {
                    // Example: "/openapi/port/v1/positions/?FieldGroups=" splits at '?'; the part
                    // before it, "/openapi/port/v1/positions/", loses its last character, and the
                    // result is stored as "Get: /openapi/port/v1/positions". Without a '?', the
                    // whole URL is kept with nothing removed.
                    string[] urlParts = this.CompleteUrl.Split('?');
                    string baseUrl = this.CompleteUrl;
                    if (urlParts.Length > 1)
                    {
                        baseUrl = urlParts[0];
                        baseUrl = baseUrl.Substring(0, baseUrl.Length - (1));
                    }
                    this.baseUrl = this.EndPointType + ": " + baseUrl;
                }
                return this.baseUrl;
            }
        }

        public string EndPointKey { get; private set; }

        private string GetCompleteUrl()
        {
            string serviceGroupLinkPart = this.ParentService.ParentServiceGroup.ServiceGroupType.GetServiceGroupLinkPart();
            // No separator is inserted after the link part, so EndPointUrl supplies its own
            // leading slash; for example, Portfolio with "/v1/x" gives "/openapi/port/v1/x".
            return "/openapi/" + serviceGroupLinkPart + this.EndPointUrl;
        }
    }

    public class ParameterComparer : IComparer<Parameter>
    {
        /// <summary>
        /// Required parameters sort before optional ones; within each group, Label.CompareTo orders
        /// by label, which throws when the first label is null.
        /// </summary>
        public int Compare(Parameter firstParameter, Parameter secondParameter)
        {
            if (firstParameter.Required && (!secondParameter.Required))
            {
                return -1;
            }
            if ((!firstParameter.Required) && secondParameter.Required)
            {
                return 1;
            }
            return firstParameter.Label.CompareTo(secondParameter.Label);
        }
    }
}
