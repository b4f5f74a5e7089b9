/*
 * Drives the ribbon's features in two ways. In this process, it starts the add-in with
 * AddInHost.StartHere and calls ExcelTraderRibbon, Presenter and the Samples view directly.
 * Through the host, AddInHost.Run takes a script of commands (press, login, wait, set, sheet) and
 * returns a transcript that the string asserts check. Build reaches the builder's private controls
 * by field name through reflection, so renaming those fields breaks it. All tests share the
 * "AddIn" xUnit collection, so they never run in parallel against the one container and host.
 */
using ExcelDna.Integration;
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZenreVex.Application;
using ZenreVex.Application.Config;
using ZenreVex.Application.CTP;
using ZenreVex.Application.CTP.MVP;
using ZenreVex.Application.CTP.ServiceModel;
using SampleCatalogue = ZenreVex.Application.SampleService.SampleService;

namespace ZenreVex.Tests
{
    /// <summary>
    /// The ribbon's formula builder, About dialog, environments and trace logging, through the
    /// add-in's own presenter, views and ribbon callbacks in this process, and through the host.
    /// </summary>
    [Collection("AddIn")]
    public class RibbonTests
    {
        [Fact]
        public void TheFormulaBuilderWritesAGetAndASubscriptionFormulaThatRun()
        {
            // StartHere and SignInHere must come before Build, because Build resolves its services
            // from DIEngine.Container.
            AddInHost.StartHere();
            AddInHost.SignInHere("alice", "alice-pass", "ck-alice");
            var get = Build("Balances", HttpVerb.Get, "/v1/balances/me", "B2", "CashBalance", "Currency");
            var subscription = Build("Orders", HttpVerb.Subscription, "/v1/orders/subscriptions", "E2", "OrderId", "Amount");
            Assert.StartsWith("=OpenAPIGet", get.Formula);
            Assert.Contains("port/v1/balances/me", get.Formula);
            // The fields are passed as CashBalance, Currency, but the formula lists Currency
            // first, so the order comes from the builder's lists and not from this call.
            Assert.Contains("\"Currency,CashBalance\"", get.Formula);
            Assert.StartsWith("=OpenAPISubscribe(", subscription.Formula);
            Assert.Contains("port/v1/orders/subscriptions", subscription.Formula);

            // The built formulas go into a new host session at the same cells they were built for,
            // after signing in through the login button. The last wait gives the subscription time
            // to stream its first rows.
            var output = AddInHost.Run("press btnLogin", "login alice alice-pass", "wait 2", "set B2 " + get.Formula, "set E2 " + subscription.Formula, "wait 3", "sheet");
            // The GET writes its header row at B2 and its first value at B3. Currency is the
            // formula's first field, so B3 shows the currency.
            Assert.Contains("B3: EUR", output);
            Assert.Contains("E2: OrderId", output);
            // F3 is the second field (Amount) of the first data row under the E2 header, filled by
            // an OPENAPISUBSCRIBERTD array formula.
            Assert.Contains("F3: 100   {=OPENAPISUBSCRIBERTD(", output);
        }

        [Fact]
        public void EachEnvironmentsConfigurationLoadsAndTheContainerIsBuiltFromIt()
        {
            AddInHost.EnsureServer();
            var ribbon = new ExcelTraderRibbon();
            // With a null control, GetSelectedItemId reports Sim, the environment the ribbon
            // starts on.
            Assert.Equal("Sim", ribbon.GetSelectedItemId(null));
            // LoadEnvironmentFiles is private and is reached by reflection, so renaming it breaks
            // this test at Invoke with a NullReferenceException.
            var load = typeof(ExcelTraderRibbon).GetMethod("LoadEnvironmentFiles", BindingFlags.NonPublic | BindingFlags.Instance);
            // Sim comes last, which leaves the container built for the ribbon's starting
            // environment when the loop ends.
            foreach (var environment in new[] { "Sim24", "Live", "Live24", "DTE", "Sim" })
            {
                // Each pass drops the container, loads that environment's files and rebuilds with
                // Bootstrap.Init, so the resolutions below read the newly loaded settings.
                DIEngine.Release();
                load.Invoke(ribbon, new object[] { environment });
                Bootstrap.Init();

                var settings = DIEngine.Container.Resolve<IConfigSetting>();
                Assert.Equal(environment, settings.GetEnvironment());
                // HostUrl differs per environment, with the lower-cased name as its path (Live24
                // gives .../live24). The ApiClient base URI asserted next is the same for every
                // environment.
                Assert.Equal("http://127.0.0.1:5080/" + environment.ToLowerInvariant(), settings.HostUrl);
                Assert.Equal(new Uri("http://127.0.0.1:5080/openapi/"), DIEngine.Container.Resolve<ApiClient>().ClientContext.BaseUri);
            }
        }

        [Fact]
        public void AboutOpensOnce()
        {
            AddInHost.EnsureServer();
            var ribbon = new ExcelTraderRibbon();
            // The second call must not open a second AboutView. The form is closed afterwards so
            // it does not stay in OpenForms for later tests.
            ribbon.OnAbout(null);
            ribbon.OnAbout(null);

            var about = System.Windows.Forms.Application.OpenForms.OfType<ZenreVex.Application.CTP.MVP.Help.AboutView>().ToList();
            Assert.Single(about);
            about[0].Close();
        }

        [Fact]
        public void AfterAboutHasOpenedSignInFormulasOrdersAndSubscriptionsStillAnswer()
        {
            // About is opened first, and sign-in, a GET and a subscription follow it. The
            // subscription at C1 exists before the order is posted at A2, so the new order can
            // only reach column C through streaming.
            var output = AddInHost.Run("press btnAbout", "wait 1", "press btnLogin", "login bob bob-pass", "wait 2",
                "set A1 =OpenAPIGet(\"port/v1/clients/me\",\"ClientKey\")",
                "set C1 =OpenAPISubscribe(\"port/v1/orders/subscriptions\",\"ClientKey:ck-bob\",\"\",\"OrderId,Amount\")", "wait 3",
                "set A2 =OpenAPIPost(\"trade/v2/orders\",\"{AccountKey:ak-bob-1,Uic:1002,AssetType:Stock,BuySell:Buy,Amount:6,OrderType:Limit,OrderPrice:5,OrderDuration:{DurationType:DayOrder}}\")",
                "wait 3", "sheet");
            // Takes the order id from the POST's JSON reply. If the reply does not match, the
            // value is empty and Assert.NotEmpty fails.
            var order = System.Text.RegularExpressions.Regex.Match(output, "A2: {\"OrderId\":\"([0-9]+)\"}").Groups[1].Value;

            Assert.Contains("login: token stored", output);
            Assert.Contains("A1: ck-bob", output);
            Assert.NotEmpty(order);
            // The row the new order lands on is not fixed, so any row number in column C is
            // accepted.
            Assert.Matches("C[0-9]+: " + order + "   {=OPENAPISUBSCRIBERTD", output);
        }

        [Fact]
        public void TheTraceToggleAddsTraceMessagesToTheLog()
        {
            // The first GET runs before tglTrace is pressed and the second after it.
            var output = AddInHost.Run("press btnLogin", "login alice alice-pass", "wait 2", "set A1 =OpenAPIGet(\"port/v1/users/me\",\"UserKey\")",
                "press tglTrace", "set A2 =OpenAPIGet(\"port/v1/clients/me\",\"ClientKey\")");
            var log = AddInHost.Log();

            Assert.Contains("> press tglTrace", output);
            // Only the request made after the toggle writes its trace line to the log.
            Assert.DoesNotContain("Getting data for uri http://127.0.0.1:5080/openapi/port/v1/users/me", log);
            Assert.Contains("Getting data for uri http://127.0.0.1:5080/openapi/port/v1/clients/me", log);
        }

        /// <summary>
        /// Opens the builder as the ribbon's OnSampleSelect does, picks the endpoint and fields as a
        /// user would and presses Insert; the active cell gets the formula.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range Build(string service, HttpVerb verb, string url, string cell, params string[] fields)
        {
            // The cell is selected first because Insert writes into the active cell.
            var cellRange = StandInHost.Select(cell);
            var view = new Samples();
            var presenter = new Presenter(view, new FormulaModel(), DIEngine.Container.Resolve<SampleCatalogue>(), DIEngine.Container.Resolve<ApiClient>(),
                DIEngine.Container.Resolve<ILogger>(), null);
            presenter.Show();
            var groups = Control<ComboBox>(view, "_serviceGroupComboBox");
            // Choices are made in the order a user would make them: group, service, endpoint. Each
            // First throws if the catalogue lacks the item, which fails the test at that step.
            groups.SelectedItem = groups.Items.Cast<ServicesGroup>().First(g => g.Services.Any(s => s.Name == service));
            var services = Control<ComboBox>(view, "_serviceComboBox");
            services.SelectedItem = services.Items.Cast<Service>().First(s => s.Name == service);
            var endPoints = Control<ComboBox>(view, "_endPointComboBox");
            endPoints.SelectedItem = endPoints.Items.Cast<EndPoint>().First(e => e.EndPointType == verb && e.EndPointUrl == url);
            var available = Control<ListBox>(view, "_availableListBox");
            // For a field that is not listed, IndexOf returns -1, and SetSelected then throws
            // ArgumentOutOfRangeException.
            foreach (var field in fields) available.SetSelected(available.Items.IndexOf(field), true);
            // ">" is pressed before Insert so that the selected fields are part of the inserted
            // formula.
            Button(view, ">").PerformClick();
            Button(view, "Insert").PerformClick();
            view.CloseForm();
            return cellRange;
        }

        /// <summary>
        /// Reads a private field of Samples by name. If the name is wrong, GetField returns null
        /// and GetValue throws.
        /// </summary>
        private static T Control<T>(Samples view, string name) => (T)typeof(Samples).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);

        /// <summary>
        /// Searches the parent's direct buttons first, then recurses into each child control in
        /// turn. It returns the first button with matching text, or null if there is none anywhere.
        /// </summary>
        private static Button Button(Control parent, string text) =>
            parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text) ?? parent.Controls.Cast<Control>().Select(c => Button(c, text)).FirstOrDefault(b => b != null);
    }
}
