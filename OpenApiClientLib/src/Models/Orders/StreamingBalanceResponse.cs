/*
 * Declares the streaming wrapper for lists of open orders and the order duration model, whose
 * ToString joins the non-blank duration type and the expiration date with no separator.
 */
using OpenApiClientLib.Models.Subscription;
using System;
using System.Collections.Generic;
using System.Text;

namespace OpenApiClientLib.Models.Orders
{
    public class OpenOrderStreamingResponse : StreamingResponse<List<OpenOrderResponse>> { }

    public class OrderDuration
    {
        public string DurationType { get; set; }
        public DateTime? ExpirationDate { get; set; }

        public override string ToString()
        {
            var expirationInformation = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(DurationType))
                expirationInformation.Append(DurationType);

            // The date is appended as its DateTime string in the current culture, so the result
            // depends on the thread culture.
            if (ExpirationDate.HasValue)
                expirationInformation.Append(ExpirationDate);

            return expirationInformation.ToString();
        }
    }
}
