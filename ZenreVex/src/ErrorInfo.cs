/*
 * Carries an error code and its message as two settable strings.
 */
namespace ZenreVex
{
    public class ErrorInfo
    {
        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
