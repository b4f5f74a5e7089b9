using Microsoft.Practices.Unity;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib.Models;
using OpenApiSecurityLib.Services;
using Settings;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZenreVex.Application;

namespace ZenreVex.Tests
{
    /// <summary>
    /// The tests that run the add-in share the host's folder and the server, one at a time; the
    /// server they started stops after them.
    /// </summary>
    [CollectionDefinition("AddIn")]
    public class AddInCollection : ICollectionFixture<AddInCollection>, IDisposable
    {
        public void Dispose() => AddInHost.StopServer();
    }

    /// <summary>
    /// Runs the add-in in the host that plays Excel (stubs/ExcelHost) with commands on its
    /// standard input, next to the stand-in server (stubs/OpenApiServer), both as built with the
    /// solution.
    /// </summary>
    public static class AddInHost
    {
        private static readonly object Sync = new object();
        private static Process _server;

        public static string Root
        {
            get
            {
                var folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "ZenreVex.sln"))) folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        public static string HostFolder => Path.Combine(Root, "stubs", "ExcelHost", "bin", "Debug", "net48");

        /// <summary>
        /// The host's output for the commands, which it runs one after another before it quits.
        /// A command "!post URL" is the server's side: sent by the test, once the host has printed
        /// every sheet asked for before it.
        /// </summary>
        public static string Run(params string[] commands)
        {
            EnsureServer();
            var log = Path.Combine(HostFolder, "logs", "OpenApi-AddIn.log");
            if (File.Exists(log)) File.Delete(log);
            var start = new ProcessStartInfo("mono", "ExcelHost.exe")
            {
                WorkingDirectory = HostFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            var output = new StringBuilder();
            using (var host = Process.Start(start))
            {
                host.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                host.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                host.BeginOutputReadLine();
                host.BeginErrorReadLine();
                int sheets = 0;
                foreach (var command in commands)
                {
                    if (command.StartsWith("!post "))
                    {
                        for (int i = 0; i < 600 && Regex.Matches(Text(output), "\\[Book1\\]").Count < sheets; i++) Thread.Sleep(100);
                        using (var client = new HttpClient()) client.PostAsync(command.Substring(6), null).Wait();
                        continue;
                    }
                    if (command == "sheet") sheets++;
                    host.StandardInput.WriteLine(command);
                }
                host.StandardInput.WriteLine("quit");
                if (!host.WaitForExit(180000)) host.Kill();
                host.WaitForExit();
                return Text(output).Replace("\r", "");
            }
        }

        private static string Text(StringBuilder output)
        {
            lock (output) return output.ToString();
        }

        /// <summary>
        /// Starts the add-in in this process as the host does (its own configuration, then the
        /// container), against the stand-in server.
        /// </summary>
        public static void StartHere()
        {
            EnsureServer();
            ZenreVex.Application.Config.AppConfig.Change(Path.Combine(HostFolder, "OpenApi-AddIn.xll.config"));
            ZenreVex.Application.Bootstrap.Init();
        }

        /// <summary>
        /// Signs in in this process: the host's login page, then the code exchange and token
        /// storage that SsoService does (it does not load in this process); waits for the session.
        /// </summary>
        public static void SignInHere(string user, string password, string clientKey)
        {
            var config = DIEngine.Container.Resolve<IConfigSetting>();
            var token = OpenApiService.ProcessAuthorizationCodeRequest(config.AuthorizationServerUrl, AppSettings.ApplicationKey, AppSettings.ApplicationSecret,
                ExcelHost.Login.IdpPage(user, password).AuthorizationCode, DIEngine.Container.Resolve<ILogger>(), DIEngine.Container.Resolve<IRestClient>()).Result;
            DIEngine.Container.Resolve<ITokenStorageService>().SetToken(new OpenApiOAuth2Token { AccessToken = token.AccessToken, RefreshToken = token.RefreshToken, ExpireDate = DateTime.UtcNow.AddSeconds(token.ExpiresIn) });
            for (int i = 0; i < 100 && ZenreVex.Application.UserDefinedFunctions.OpenApiGetClientKey() != clientKey; i++) Thread.Sleep(100);
        }

        /// <summary>
        /// What the add-in logged in the host's last run.
        /// </summary>
        public static string Log() => File.ReadAllText(Path.Combine(HostFolder, "logs", "OpenApi-AddIn.log"));

        /// <summary>
        /// Starts the stand-in server on 127.0.0.1:5080 unless it answers there already.
        /// </summary>
        public static void EnsureServer()
        {
            lock (Sync)
            {
                if (Answers()) return;
                var dll = Path.Combine(Root, "stubs", "OpenApiServer", "bin", "Debug", "net10.0", "OpenApiServer.dll");
                _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:5080")
                {
                    WorkingDirectory = Path.GetDirectoryName(dll),
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                _server.OutputDataReceived += (sender, e) => { };
                _server.BeginOutputReadLine();
                for (int i = 0; i < 100 && !Answers(); i++) Thread.Sleep(200);
            }
        }

        public static void StopServer()
        {
            lock (Sync)
            {
                if (_server != null && !_server.HasExited) _server.Kill();
                _server = null;
            }
        }

        private static bool Answers()
        {
            try
            {
                using (var client = new TcpClient()) { client.Connect("127.0.0.1", 5080); return true; }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
