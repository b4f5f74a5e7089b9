using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace OpenApiClientLib.Models.Orders
{
    /// <summary>
    /// Base for order results: OrderId together with the status inherited from ResponseStatus.
    /// </summary>
    public class OrderResponseBase : ResponseStatus
    {
        public string OrderId { get; set; }        
    }

    /// <summary>
    /// Error body carrying a code, a message and optional per-field details.
    /// </summary>
    public class ErrorResponse
    {
        public String ErrorCode { get; set; }
        public String Message { get; set; }

        /// <summary>
        /// Binds to FieldInfo in this namespace. A type in the enclosing namespace takes precedence
        /// over the System.Reflection import.
        /// </summary>
        public FieldInfo[] FieldInfo { get; set; }

        /// <summary>
        /// Gets the complete error message by concatenating message and field error messages.
        /// </summary>
        /// <returns></returns>
        public string GetCompleteErrorMessage()
        {
            var completeMessage = new StringBuilder();

            // A null or empty message is skipped. With no message and no fields the result is an
            // empty string.
            if (!string.IsNullOrEmpty(Message))
            {
                completeMessage.Append(Message);
            }

            if (FieldInfo != null)
            {
                foreach (var fieldInfo in FieldInfo)
                {
                    // No separator is added. Example: Message "Bad" with one field A=1 yields
                    // "BadKey:A,Value :1".
                    completeMessage.Append($"Key:{fieldInfo.Key},Value :{fieldInfo.Value}");
                }
            }

            return completeMessage.ToString();

        }
    }

    /// <summary>
    /// Contains key value pair related to the error information;
    /// </summary>
    public class FieldInfo
    {
        /// <summary>
        /// Key in the error information.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Value in the error information.
        /// </summary>
        public string Value { get; set; }
    }
   
}
