/*
 * Turns a transaction into a ReceiptHero JSON string by filling text templates. The body holds
 * merchant and branch data, one object per article, one VAT summary per tax rate, one entry per
 * payment, and totals. Monetary values are multiplied by 100, so 12.50 becomes 1250.00. Tax rates
 * are multiplied by 100 as well, so 0.2 becomes "20.0". Text fields pass through EscapeJson.
 * Fragments are joined with commas, and all numbers and dates are formatted with the invariant
 * culture. The payment type list given to the constructor decides how each payment is labelled.
 */
using Zalrotor.Core;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrotor.Pos.Extension.ReceiptHero
{
    internal class ReceiptHeroJsonBuilder
    {
        /// <summary>
        /// This holds the same list reference the caller passed in, and it is used only to resolve
        /// payment types by id.
        /// </summary>
        readonly IList<PaymentType> paymentTypes;

        public ReceiptHeroJsonBuilder(IList<PaymentType> paymentTypes)
        {
            this.paymentTypes = paymentTypes;
        }

        public string FromTransaction(ITransaction transaction, Branch branch)
        {
            // VAT is derived as gross minus the summed net prices. Example: Amount 11.90 and net
            // sum 10.00 give 1190.00 − 1000.00 = 190.00.
            var totalNet = transaction.TransactionArticles.Sum(x => x.NetPrice) * 100M;
            var totalVAT = transaction.Amount * 100M - totalNet;
            // Invariant formatting keeps '.' as the decimal separator whatever the machine
            // culture; doubled braces produce literal braces in the output.
            return FormattableString.Invariant($@"
            {{
                ""merchant"": {{
                    ""name"": ""{ContextIdentity.Current.Config.CompanyDetails.Name.EscapeJson()}"",
                    ""companyID"": ""{ContextIdentity.Current.Config.CompanyDetails.UID.EscapeJson()}"",
                    ""branch"": {{
                        ""name"": ""{branch.Name.EscapeJson()}"",
                        ""address"": {{
                            ""streetAddress"": ""{branch.Street.EscapeJson()} {branch.StreetNumber.EscapeJson()}"",
                            ""city"": ""{branch.Place.EscapeJson()}"",
                            ""zipCode"": ""{branch.Zip.EscapeJson()}"",
                            ""country"": ""{branch.CountryIsoCode}""
                        }}
                    }}
                }},
                ""products"": [ {string.Join("\n,\n", transaction.TransactionArticles.Select(x => FromTransactionArticle(x)))} ],
                ""vats"": [ {string.Join("\n,\n", transaction.TransactionArticles.ToLookup(x => x.TaxRate).Select(x => FromTransactionArticleTaxRate(x.Key, x)))} ],
                ""payments"": [ {string.Join("\n,\n", transaction.TransactionPayments.Select(x => FromTransactionPayment(x)))} ],
                ""receiptNumber"": ""{transaction.Id}"",
                ""receiptTimeStamp"": ""{transaction.SaleTime:O}"",
                ""currencyISOCode"": ""{ContextIdentity.Current.DefaultCurrencyIsoCode}"",
                ""totalVATAmount"": {totalVAT},
                ""totalPriceExcVAT"": {totalNet},
                ""totalPriceIncVAT"": {transaction.Amount * 100M}
            }}");
        }

        /// <summary>
        /// The article object is left unclosed so that a discounts array can be appended before the
        /// closing brace is added at the end.
        /// </summary>
        private string FromTransactionArticle(ITransactionArticle article)
        {
            var res = FormattableString.Invariant($@"
                    {{
                        ""name"": ""{article.Title.EscapeJson()}"",
                        ""quantity"": ""{article.Quantity}"",
                        ""productId"": ""{article.ArticleId}"",
                        ""quantityCode"": ""{article.UnitDescription}"",
                        ""unitPriceIncVAT"": {article.UnitPrice * 100M},
                        ""unitPriceIncVATDecimal"": ""{article.UnitPrice}"",
                        ""totalAmountExcVAT"": {article.NetPrice * 100M},
                        ""totalAmountIncVAT"": {article.Price * 100M},
                        ""vats"": [
                            {{
                                ""VATRate"": ""{article.TaxRate * 100M}"",
                                ""VATAmount"": {(article.Price - article.NetPrice) * 100M},
                                ""totalAmountExcVAT"": {article.NetPrice * 100M},
                                ""totalAmountIncVAT"": {article.Price * 100M}
                            }}
                        ]");
            // The discounts array is written only for a positive discount; zero or negative
            // discounts are left out.
            if (article.Discount > 0M)
            {
                res += FormattableString.Invariant($@",
                        ""discounts"": [
                            {{
                                ""amount"": {article.Discount * 100M},
                                ""percentage"": ""{article.DiscountPercent}"",
                                ""description"": ""{article.DiscountTitle.EscapeJson()}""
                            }}
                        ]");
            }
            res += @"
                    }";
            return res;
        }

        /// <summary>
        /// Articles are grouped by rate through ToLookup, in order of first appearance. Example:
        /// two articles at rate 0.2 priced 6.00 with net 5.00 each give gross 1200.00, net 1000.00
        /// and VAT 200.00.
        /// </summary>
        private string FromTransactionArticleTaxRate(decimal vatRate, IEnumerable<ITransactionArticle> transactionArticles)
        {
            var totalGross = transactionArticles.Sum(x => x.Price) * 100M;
            var totalNet = transactionArticles.Sum(x => x.NetPrice) * 100M;
            var totalVAT = totalGross - totalNet;
            return FormattableString.Invariant($@"
                    {{
                        ""VATRate"": ""{vatRate * 100M}"",
                        ""totalVATAmount"": {totalVAT},
                        ""totalAmountExcVAT"": {totalNet},
                        ""totalAmountIncVAT"": {totalGross}
                    }}");
        }

        private string FromTransactionPayment(ITransactionPayment payment)
        {
            // An unmatched payment type id throws, which aborts the whole transaction's JSON
            // rather than skipping the payment.
            var paymentType = paymentTypes.FirstOrDefault(x => x.Id == payment.PaymentTypeId);

            if (paymentType == null)
            {
                throw new Exception("Cannot convert transaction payment because of unknown payment type.");
            }

            // Seconds since 1970 UTC from the local EFT time; 0 when there is no EFT time.
            var unixTimestamp = payment.EftTrxDateTime.HasValue ?
                (payment.EftTrxDateTime.Value.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds : 0;

            // The value is marked as local time so the round-trip format includes the local
            // offset; with no EFT time, the timeStamp is an empty string.
            var localEftTrxDateTime = payment.EftTrxDateTime.HasValue ?
                DateTime.SpecifyKind(payment.EftTrxDateTime.Value, DateTimeKind.Local) : (DateTime?)null;

            // Cash types map to CASH, non-cash types with card processing map to CARD, and all
            // others map to LOYALTY. The amount is converted by the exchange rate, so 10 at rate
            // 1.1 becomes 1100.0; handedAmount repeats the same value.
            return FormattableString.Invariant($@"
                    {{
                        ""type"": ""{(!paymentType.IsCash ? (paymentType.PaymentProcessing == (byte)ePaymentProcessing.Card ? "CARD" : "LOYALTY") : "CASH")}"",
                        ""amount"": {payment.Amount * payment.ExchangeRate * 100M},
                        ""attributes"": {{
                            ""cardType"": ""{payment.EftCardType}"",
                            ""maskedPAN"": ""{payment.EftCardNumber}"",
                            ""timeStamp"": ""{localEftTrxDateTime:O}"",
                            ""terminalId"": ""{payment.EftTerminalId}"",
                            ""unixTimeStamp"": {unixTimestamp},
                            ""referenceNumber"": ""{payment.EftTrxRef}"",
                            ""authorizationCode"": ""{payment.EftAuthNumber}"",
                            ""handedAmount"": {payment.Amount * payment.ExchangeRate * 100M}
                        }}
                    }}");
        }
    }
}
