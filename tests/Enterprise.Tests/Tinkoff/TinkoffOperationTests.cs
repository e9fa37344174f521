/*
 * Tests the plug-in's external operations (QR links and the pay-loop cancel) and its reactions to
 * a cancelled bill and an opened cafe session. All of them run in the shared test host and read
 * the bank service's payments and the plug-in's data.json.
 */
using System;
using System.IO;
using System.Linq;
using FrontHost;
using Xunit;
using static Enterprise.Tests.Tinkoff.TinkoffTestData;

namespace Enterprise.Tests.Tinkoff
{
    public class TinkoffOperationTests
    {
        /// <summary>
        /// The operation receives its argument as a string.
        /// </summary>
        private static object Call(string operation, object argument) =>
            Cashier.CallExternalOperation("SbpPluginOperations", operation, argument.ToString());

        [Fact]
        public void TheUrlOperationsHandOutTheOrdersQrAndCancelStopsThePayLoop()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");

            var url = (string)Call("SmartGetSbpPaymentUrl", order.Id);

            Assert.EndsWith("qr/" + Payments(order).Single().PaymentId, url);
            Assert.Equal(url, Call("GetSbpPaymentUrl", order.Id));
            // A second SmartGetSbpPaymentUrl call returns the same link and creates no new
            // payment.
            Assert.Equal(url, Call("SmartGetSbpPaymentUrl", order.Id));
            Assert.Single(Payments(order));
            var none = Cashier.CreateOrder("Tea:100");
            // An order without a QR makes GetSbpPaymentUrl throw with the message NOT FOUND.
            Assert.Equal("NOT FOUND", Assert.Throws<Exception>(() => Call("GetSbpPaymentUrl", none.Id)).Message);

            Assert.Equal("", Call("CancelSBPPayment", ""));
            // CancelSBPPayment returns an empty string and sets the processor type's static Cancel
            // property.
            Assert.True((bool)Processor.GetType().GetProperty("Cancel").GetValue(null));
        }

        [Fact]
        public void CancellingTheBillCancelsThePaymentAtTheBank()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            Cashier.PrintBill(order);

            Cashier.CancelBill(order);

            Assert.Equal("CANCELED", Payments(order).Single().Status);
        }

        [Fact]
        public void OpeningTheCafeSessionClearsTheStoredRecords()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            Cashier.PrintBill(order);
            Assert.Single(Records(order));

            Cashier.OpenCafeSession();

            // Opening a cafe session rewrites data.json to an empty array.
            Assert.Equal("[]", File.ReadAllText(Path.Combine(Host.DataFolder, "Resto.Front.Api.TinkoffSBPPlugin", "data.json")));
        }
    }
}
