/*
 * Exercises the extension end to end. A static constructor starts an HttpListener on a free
 * loopback port and points the extension's app settings at it, and a background thread records
 * each request's Authorization header and body. Each test builds a sale with Sale and runs it
 * through Finish, which resets the in-memory Database, captures console output as the log and
 * waits for the extension's pending async work. The test then checks the recorded posts, the
 * sale's status code and the log. All of this state is static and shared, so tests run one at a
 * time.
 */
using Example;
using Zalrotor.Core;
using Zalrotor.Core.Entities;
using Zalrotor.Pos.Extension.ReceiptHero;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReceiptHero.Tests
{
    /// <summary>
    /// Drives the extension as the host does, against a loopback listener standing for the receipt
    /// service. The extension reads its settings once per process, so they are set here once.
    /// </summary>
    public class ReceiptHeroExtensionTests
    {
        private const string ApiKey = "test-key";

        private static readonly DateTime EftTime = new DateTime(2026, 12, 13, 10, 15, 0);

        private static readonly HttpListener _service = new HttpListener();

        /// <summary>
        /// Pairs of Authorization header and request body, one per request received; Finish clears
        /// the list before each run.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> _posts = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Status code the listener answers with. A test sets 500 to make the service refuse, and
        /// Finish puts it back to 201 afterwards so the next test sees success.
        /// </summary>
        private static int _answer = 201;

        static ReceiptHeroExtensionTests()
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
            // the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _service.Prefixes.Add(url);
            _service.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            ConfigurationManager.AppSettings["ReceiptHeroUrl"] = url + "receipts";
            ConfigurationManager.AppSettings["ReceiptHeroApiKey"] = ApiKey;
        }

        private static void Serve()
        {
            while (true)
            {
                var context = _service.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    // The request is recorded before the response is closed, so by the time the
                    // extension's awaited post returns, its entry is already in the list.
                    _posts.Add(new KeyValuePair<string, string>(context.Request.Headers["Authorization"], reader.ReadToEnd()));
                }
                context.Response.StatusCode = _answer;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Worked totals: the first article's price 11.25 is its unit price 12.50 less the 1.25
        /// discount, and 11.25 + 8 gives the sale amount 19.25, paid in a single payment of that
        /// amount.
        /// </summary>
        private static Transaction Sale(int paymentTypeId, DateTime? eftTime)
        {
            return new Transaction
            {
                Id = 1001,
                PointOfSaleId = 1,
                Amount = 19.25M,
                TransactionArticles =
                {
                    new TransactionArticle { Title = "Beans", UnitPrice = 12.50M, Price = 11.25M, NetPrice = 10.23M, TaxRate = 0.10M, Discount = 1.25M },
                    new TransactionArticle { Title = "Mug", UnitPrice = 4M, Price = 8M, NetPrice = 6.67M, TaxRate = 0.20M }
                },
                TransactionPayments = { new TransactionPayment { PaymentTypeId = paymentTypeId, Amount = 19.25M, EftTrxDateTime = eftTime } }
            };
        }

        /// <summary>
        /// Hands the sale to a new extension over fresh host data and waits for its post; returns
        /// the log.
        /// </summary>
        private static string Finish(Transaction sale, params TransactionStatusCode[] statusCodes)
        {
            // Payment type 1 is cash and 2 is card. Point of sale 1 is the only one, so any other
            // PointOfSaleId fails the lookup.
            Database.PaymentTypes.Clear();
            Database.PaymentTypes.Add(new PaymentType { Id = 1, IsCash = true });
            Database.PaymentTypes.Add(new PaymentType { Id = 2, PaymentProcessing = (byte)ePaymentProcessing.Card });
            Database.PointsOfSale.Clear();
            Database.PointsOfSale.Add(new PointOfSale { Id = 1, Branch = new Branch { Name = "Mariahilf" } });
            Database.TransactionStatusCodes.Clear();
            Database.TransactionStatusCodes.AddRange(statusCodes);
            Database.Transactions.Clear();
            Database.Transactions.Add(sale);
            _posts.Clear();

            var console = Console.Out;
            var log = new StringWriter();
            var context = new PendingOperationsContext();
            // The stub LogManager writes to Console, so redirecting Console.Out here captures the
            // extension's log for the return value.
            Console.SetOut(log);
            // Installed before the call so the extension's async void work registers with this
            // context; without it WaitForAll would return at once and the checks would race the
            // post.
            SynchronizationContext.SetSynchronizationContext(context);
            new ReceiptHeroExtension().FinishTransaction(sale);
            context.WaitForAll();
            // Cleared so the context does not stay on the test thread into later tests.
            SynchronizationContext.SetSynchronizationContext(null);
            Console.SetOut(console);
            _answer = 201;
            return log.ToString();
        }

        [Fact]
        public void PostsAQualifyingSaleAndTagsItWithANewStatusCode()
        {
            var sale = Sale(2, EftTime);
            // On a host whose culture writes decimals with a comma.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Finish(sale, new TransactionStatusCode { Id = 4, Title_de = "Storniert" });
            CultureInfo.CurrentCulture = culture;

            var post = Assert.Single(_posts);
            Assert.Equal("Token " + ApiKey, post.Key);
            var receipt = JsonDocument.Parse(post.Value).RootElement;
            // Amounts are expected in hundredths: 19.25 becomes 1925, and the 1.25 discount
            // becomes 125.
            Assert.Equal(1925M, receipt.GetProperty("totalPriceIncVAT").GetDecimal());
            // The second VAT entry matches the Mug at 20 percent: 8.00 including VAT less the 6.67
            // net leaves 1.33, so 800 and 133.
            var vat = receipt.GetProperty("vats")[1];
            Assert.Equal(800M, vat.GetProperty("totalAmountIncVAT").GetDecimal());
            Assert.Equal(133M, vat.GetProperty("totalVATAmount").GetDecimal());
            var payment = receipt.GetProperty("payments")[0];
            Assert.Equal("CARD", payment.GetProperty("type").GetString());
            Assert.Equal(1925M, payment.GetProperty("amount").GetDecimal());
            Assert.Equal(125M, receipt.GetProperty("products")[0].GetProperty("discounts")[0].GetProperty("amount").GetDecimal());

            // Only code 4 existed, so the test expects a new code with id 5, appended at index 1.
            Assert.Equal((byte)5, sale.TransactionStatusCodeId);
            Assert.Equal("ReceiptHero submitted", Database.TransactionStatusCodes[1].Title_de);

            // The plain key is replaced in the settings by its encrypted form.
            var storedKey = ConfigurationManager.AppSettings["ReceiptHeroApiKey"];
            Assert.True(storedKey.IsStringEncrypted());
            Assert.Equal(ApiKey, storedKey.GetDecryptedOrPlainString());
        }

        [Fact]
        public void ReusesThePresentStatusCode()
        {
            var sale = Sale(2, EftTime);
            Finish(sale, new TransactionStatusCode { Id = 7, Title_de = "ReceiptHero submitted" });

            Assert.Equal((byte)7, sale.TransactionStatusCodeId);
            Assert.Single(Database.TransactionStatusCodes);
        }

        /// <summary>
        /// Taken together, these cases require a card payment type and an EFT time for a sale to
        /// qualify; cash, or card without a time, gives no post and no status code.
        /// </summary>
        [Theory]
        [InlineData(1, false)] // cash only
        [InlineData(2, false)] // card without an EFT time
        [InlineData(1, true)] // cash with an EFT time
        public void DoesNotPostASaleThatDoesNotQualify(int paymentTypeId, bool withEftTime)
        {
            var sale = Sale(paymentTypeId, withEftTime ? EftTime : (DateTime?)null);
            Finish(sale);

            Assert.Empty(_posts);
            Assert.Null(sale.TransactionStatusCodeId);
        }

        [Theory]
        [InlineData("refused", "Failed to post transaction 1001. Status code: InternalServerError")]
        [InlineData("unknown payment type", "Cannot convert transaction payment because of unknown payment type.")]
        [InlineData("unknown point of sale", "Error Submitting transaction 1001 to ReceiptHero.")]
        public void LogsAFailureAndLeavesTheSaleUntagged(string failure, string logged)
        {
            var sale = Sale(2, EftTime);
            if (failure == "refused")
            {
                // A 500 answer is expected to be logged by its HttpStatusCode name,
                // InternalServerError.
                _answer = 500;
            }
            if (failure == "unknown payment type")
            {
                // Type 99 is not among the payment types that Finish sets up.
                sale.TransactionPayments.Add(new TransactionPayment { PaymentTypeId = 99 });
            }
            if (failure == "unknown point of sale")
            {
                // No point of sale 9 exists, so the point-of-sale lookup fails and only the
                // generic submit error is expected in the log.
                sale.PointOfSaleId = 9;
            }

            Assert.Contains(logged, Finish(sale));
            Assert.Null(sale.TransactionStatusCodeId);
        }
    }
}
