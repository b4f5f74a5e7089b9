using Xunit;

namespace ZenreVex.Tests
{
    /// <summary>
    /// The add-in as the host starts it: AutoOpen, the container, the ribbon, a worksheet function.
    /// </summary>
    [Collection("AddIn")]
    public class AddInStartTests
    {
        [Fact]
        public void TheAddInStartsAndItsFunctionsAnswerNotSignedIn()
        {
            var output = AddInHost.Run("set A1 =OpenAPIGetClientKey()", "sheet");

            Assert.Contains("ribbon: btnLogin enabled=True", output);
            Assert.Contains("ribbon: btnSample enabled=False", output);
            Assert.Contains("A1: You are unauthorized.   [=OpenAPIGetClientKey()]", output);
            var log = AddInHost.Log();
            Assert.Contains("AutoOpen called.", log);
            Assert.Contains("DI Registered.", log);
        }
    }
}
