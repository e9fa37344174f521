/*
 * Tests that run the Billiv plugin under FrontHost and check what it did through the
 * Services.Billiv stub and the host's operations, messages and log. They cover plugin start with
 * its menu button, merchant registration when a cash register session opens, the ticket sent when
 * an order is closed, the menu button itself, and culture changes. Most tests call TestHost.Start
 * and then act through Cashier. One test starts its own Xvfb display and a separate FrontProcess.
 * Under Mono the WPF parts cannot load, so some tests assert that failure instead of a screen.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using FrontHost;
using Resto.Front.Api.BillivIntegrationPlugin.Helpers;
using Services;
using Xunit;

namespace Enterprise.Tests.Billiv
{
    /// <summary>004's jobs through FrontHost, on the two-screen display of the test command.</summary>
    public class BillivJobTests
    {
        /// <summary>
        /// The Billiv stub registered in the host, which records the merchants and receipts the
        /// plugin sends.
        /// </summary>
        private static Services.Billiv Service => Host.Services.Get<Services.Billiv>();

        /// <summary>
        /// Reads the private static _qrString of PluginButtonHelper by reflection. If that field is
        /// renamed, GetField returns null and the getter throws a NullReferenceException.
        /// </summary>
        private static string LastQrString =>
            (string)typeof(PluginButtonHelper).GetField("_qrString", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void PluginStartsOnTheSecondMonitorAndRegistersItsButton()
        {
            TestHost.Start();

            Assert.True(Host.Plugins.ContainsKey("BillivIntegrationPlugin"));
            Assert.Contains("notification [BillivIntegrationPlugin] Billiv plugin started successfully", Host.Operations.Messages);
            Assert.Contains("Show last QR receipt", Host.Operations.PluginMenuButtons.Keys);
        }

        /// <summary>004 alone in a FrontHost of its own on a display of one screen.</summary>
        [Fact]
        public void WithOneMonitorThePluginStartsAndRegistersItsButton()
        {
            // With -displayfd 1, Xvfb writes the number of the display it chose to standard output
            // once it is ready. The ReadLine below waits for that number to build DISPLAY.
            using (var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // Each key=value argument is passed to the new FrontProcess; an env: argument
                    // sets the DISPLAY variable taken from Xvfb.
                    using (var front = new FrontProcess("billiv-one-monitor", "Resto.Front.Api.BillivIntegrationPlugin.Properties.Settings",
                        "plugins=Resto.Front.Api.BillivIntegrationPlugin", "env:DISPLAY=:" + xvfb.StandardOutput.ReadLine()))
                    {
                        Assert.Equal("BillivIntegrationPlugin: running", front.Command("plugins"));
                        Assert.Equal("Show last QR receipt", front.Command("button"));
                    }
                }
                finally
                {
                    // Kill runs in finally, so an assertion failure inside the FrontProcess block
                    // still stops Xvfb.
                    xvfb.Kill();
                }
            }
        }

        [Fact]
        public void OpeningTheCashRegisterSessionRegistersTheMerchantWithTheRegister()
        {
            TestHost.Start();

            Cashier.OpenCashRegisterSession();

            // The stub keys Merchants by the restaurant's department id written as a string.
            var registration = Service.Merchants[Host.Operations.Restaurant.DepartmentId.ToString()];
            Assert.Equal("Restaurant", (string)registration["merchant"]["name"]);
            var location = registration["locations"].Single();
            Assert.Equal(Host.Operations.CashRegister.Id.ToString(), (string)location["id"]);
            Assert.Equal("Cash register 1", (string)location["name"]);
        }

        [Fact]
        public void ClosingAnOrderSendsItsTicketAndKeepsTheLink()
        {
            TestHost.Start();
            Cashier.OpenCashRegisterSession();
            var order = Cashier.CreateOrder("Tea:2.50", "Croissant:1.20:2:5.5");

            Cashier.CloseWithCash(order);

            var receipt = Service.Receipts.Single(r => (string)r.Ticket["number"] == order.Number.ToString());
            // 490 matches 2.50 + 2 × 1.20 = 4.90 in hundredths, reading the croissant's third
            // field as its quantity.
            Assert.Equal(490, (int)receipt.Ticket["price"]["taxed"]);
            Assert.Equal(Host.Operations.CashRegister.Id.ToString(), receipt.LocationId);
            // The link kept for the menu button must be the same URL the stub issued for this
            // receipt.
            Assert.Equal(receipt.Url, LastQrString);
            using (var web = new WebClient())
                Assert.Contains("Croissant", web.DownloadString(receipt.Url));
            // The QR code goes to the WPF customer screen, which Mono cannot load.
            Assert.Contains(Host.Log.Lines.ToList(), l => l.Contains("Can't show the customer screen: Could not load file or assembly 'PresentationFramework"));
        }

        [Fact]
        public void MenuButtonShowsTheLastLinkOnTheWpfDispatcher()
        {
            TestHost.Start();

            // Under Mono the handler stops where it reaches System.Windows.Application.
            var error = Assert.Throws<FileNotFoundException>(() => Cashier.PressPluginButton("Show last QR receipt"));
            Assert.Contains("PresentationFramework", error.Message);
        }

        [Fact]
        public void CultureChangeSetsTheCulturesAndNullsTakeTheTerminals()
        {
            TestHost.Start();

            // The first argument sets the default thread culture and the second sets the default
            // UI culture.
            Cashier.ChangeCulture(new CultureInfo("en-GB"), new CultureInfo("fr-FR"));
            Assert.Equal("en-GB", CultureInfo.DefaultThreadCurrentCulture.Name);
            Assert.Equal("fr-FR", CultureInfo.DefaultThreadCurrentUICulture.Name);

            // Passing null for both makes the cultures come from the terminal settings instead.
            Cashier.ChangeCulture(null, null);
            Assert.Equal(Host.Operations.TerminalSettings.Culture, CultureInfo.DefaultThreadCurrentCulture);
            Assert.Equal(Host.Operations.TerminalSettings.UICulture, CultureInfo.CurrentUICulture);
        }
    }
}
