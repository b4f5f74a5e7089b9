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
            var logFile = System.IO.Path.Combine(AddInHost.HostFolder, "logs", "OpenApi-AddIn.log");
            if (System.IO.File.Exists(logFile)) System.IO.File.Delete(logFile);
            var output = AddInHost.Run("set A1 =OpenAPIGetClientKey()", "sheet");

            Assert.Contains("ribbon: btnLogin enabled=True", output);
            Assert.Contains("ribbon: btnSample enabled=False", output);
            Assert.Contains("A1: You are unauthorized.   [=OpenAPIGetClientKey()]", output);
            var log = System.IO.File.ReadAllText(logFile);
            Assert.Contains("AutoOpen called.", log);
            Assert.Contains("DI Registered.", log);
        }
    }
}
