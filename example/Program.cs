// The host's part, as the POS host does it: loads what it knows into its data, creates the
// extension, hands it each finished sale and shows the status code each sale carries afterwards.
using Zalrotor.Core;
using Zalrotor.Core.Entities;
using Zalrotor.Pos.Extension.ReceiptHero;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Example
{
    public class HostData
    {
        public string CompanyName { get; set; }
        public string CompanyUID { get; set; }
        public string Currency { get; set; }
        public List<PaymentType> PaymentTypes { get; set; }
        public List<PointOfSale> PointsOfSale { get; set; }
        public List<Transaction> Sales { get; set; }
    }

    /// <summary>
    /// Counts the async operations started under it, such as the extension's async void posts, so
    /// that the host can wait until they have ended.
    /// </summary>
    public class PendingOperationsContext : SynchronizationContext
    {
        private int _pending;

        public override void OperationStarted()
        {
            Interlocked.Increment(ref _pending);
        }

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref _pending);
        }

        public void WaitForAll()
        {
            SpinWait.SpinUntil(() => Volatile.Read(ref _pending) == 0);
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            var host = JsonSerializer.Deserialize<HostData>(File.ReadAllText(args.Length > 0 ? args[0] : "example/sales.json"));
            ContextIdentity.Current.Config.CompanyDetails.Name = host.CompanyName;
            ContextIdentity.Current.Config.CompanyDetails.UID = host.CompanyUID;
            ContextIdentity.Current.DefaultCurrencyIsoCode = host.Currency;
            Database.PaymentTypes.AddRange(host.PaymentTypes);
            Database.PointsOfSale.AddRange(host.PointsOfSale);
            Database.Transactions.AddRange(host.Sales);

            var context = new PendingOperationsContext();
            SynchronizationContext.SetSynchronizationContext(context);
            var extension = new ReceiptHeroExtension();
            foreach (var sale in host.Sales)
            {
                extension.FinishTransaction(sale);
            }
            context.WaitForAll();

            foreach (var sale in host.Sales)
            {
                var code = Database.TransactionStatusCodes.FirstOrDefault(x => x.Id == sale.TransactionStatusCodeId);
                Console.WriteLine(code != null ? $"Sale {sale.Id}: status code {code.Id} \"{code.Title_de}\"" : $"Sale {sale.Id}: no status code");
            }
        }
    }
}
