/*
 * Lists the OpenAPI service groups and maps each to the short path segment that
 * EndPoint.GetCompleteUrl places right after "/openapi/", for example Trading to "trade". A value
 * outside the declared members falls to the default branch and yields an empty segment.
 */
namespace ZenreVex.Application.CTP.ServiceModel
{
    public enum ServiceGroup
    {
        Portfolio,
        ReferenceData,
        Trading,
        Charts,
        Root,
        ClientServices,
        ClientManagement,
        ValueAdd
    }

    internal static class ServiceGroupExtension
    {
        internal static string GetServiceGroupLinkPart(this ServiceGroup serviceGroupType)
        {
            string serviceGroupLinkPart = string.Empty;
            switch (serviceGroupType)
            {
                case ServiceGroup.Portfolio:
                    serviceGroupLinkPart = "port";
                    break;

                case ServiceGroup.ReferenceData:
                    serviceGroupLinkPart = "ref";
                    break;

                case ServiceGroup.Trading:
                    serviceGroupLinkPart = "trade";
                    break;

                case ServiceGroup.Charts:
                    serviceGroupLinkPart = "chart"; 

                    break;

                case ServiceGroup.Root:
                    serviceGroupLinkPart = "root";
                    break;
                case ServiceGroup.ClientServices:
                    serviceGroupLinkPart = "cs";
                    break;
                case ServiceGroup.ClientManagement:
                    serviceGroupLinkPart = "cm";
                    break;
                case ServiceGroup.ValueAdd:
                    serviceGroupLinkPart = "vas";
                    break;
                default:
                    break;
            }

            return serviceGroupLinkPart;
        }
    }
}
