/*
 * Sends finished card-type transactions to ReceiptHero and marks each accepted one with a
 * dedicated transaction status code. When a transaction finishes with at least one non-cash
 * payment that has an EFT time, its point of sale's branch is loaded, the JSON builder renders the
 * body, and the body is posted with a Token authorization header. Configuration, payment types,
 * builder, HTTP client and status code id are loaded on first use and then cached. The URL and key
 * are static and so shared by all instances; the rest is per instance. Failures are logged rather
 * than thrown.
 */
using Zalrotor.Core;
using Zalrotor.Core.Authentication;
using Zalrotor.Core.Definitions;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Interfaces;
using Zalrotor.Core.Services;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Zalrotor.Pos.Extension.ReceiptHero
{
    public class ReceiptHeroExtension : ExtendedTransactionLoggerBase
    {
        private readonly IZalrotorPrincipal _principal;

        private const string StatusCodeTitle = "ReceiptHero submitted";

        private static string _receiptHeroUrl;
        private static string _receiptHeroApiKey;

        private string ReceiptHeroUrl
        {
            get
            {
                if (_receiptHeroUrl == null)
                {
                    // A missing setting leaves the field null, so the lookup repeats on the next
                    // access.
                    _receiptHeroUrl = ConfigurationManager.AppSettings["ReceiptHeroUrl"];
                }
                return _receiptHeroUrl;
            }
        }

        private string ReceiptHeroApiKey
        {
            get
            {
                if (_receiptHeroApiKey == null)
                {
                    // An empty or missing setting leaves the key null, so the authorization header
                    // is built with no token value.
                    var encryptedApiKey = ConfigurationManager.AppSettings["ReceiptHeroApiKey"];
                    if (!string.IsNullOrEmpty(encryptedApiKey))
                    {
                        // A plain-text key is written back into AppSettings in encrypted form; the
                        // cached value is still derived from the string read here.
                        if (!encryptedApiKey.IsStringEncrypted())
                        {
                            ConfigurationManager.AppSettings["ReceiptHeroApiKey"] = encryptedApiKey.EncryptString();
                        }
                        _receiptHeroApiKey = encryptedApiKey.GetDecryptedOrPlainString();
                    }
                }
                return _receiptHeroApiKey;
            }
        }

        private LogManager _log = new LogManager(typeof(ReceiptHeroExtension));

        /// <summary>
        /// Null until the status code is first looked up or created; after that the id is reused
        /// for every transaction.
        /// </summary>
        private byte? _transactionStatusCodeId;

        private List<PaymentType> _paymentTypes;

        private byte TransactionStatusCodeId
        {
            get
            {
                // Reading this property can create a status code record, so the first access has a
                // database side effect.
                return GetOrCreateTransactionStatusCode();
            }
        }

        private IList<PaymentType> PaymentTypes
        {
            get
            {
                if (_paymentTypes == null)
                {
                    using (var paymentTypeService = new PaymentTypeService(_principal))
                        _paymentTypes = paymentTypeService.GetAll().Result.ToList();
                }
                return _paymentTypes;
            }
        }

        private IEnumerable<int> AllowedPaymentTypeIds
        {
            get
            {
                // The query is deferred and runs again on each enumeration, but it only filters
                // the cached payment type list.
                return PaymentTypes.Where(x => !x.IsCash).Select(x => x.Id);
            }
        }

        private ReceiptHeroJsonBuilder _jsonBuilder;

        private ReceiptHeroJsonBuilder JsonBuilder
        {
            get
            {
                if (_jsonBuilder == null)
                {
                    _jsonBuilder = new ReceiptHeroJsonBuilder(PaymentTypes);
                }
                return _jsonBuilder;
            }
        }

        private HttpClient _httpClient;

        private HttpClient HttpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient();
                    // The key is read once, when the client is created, so a later change to the
                    // setting does not reach this client.
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", ReceiptHeroApiKey);
                }
                return _httpClient;
            }
        }

        public ReceiptHeroExtension()
        {
            // Every service call in this class runs under this admin principal.
            _principal = new AdminPrincipal();
        }

        public override void FinishTransaction(ITransaction transaction)
        {
            // For example, a card payment with an EFT time triggers a submission, while a
            // cash-only transaction, or a card payment without an EFT time, sends nothing.
            if (transaction.TransactionPayments.Any(x => AllowedPaymentTypeIds.Contains(x.PaymentTypeId) && x.EftTrxDateTime.HasValue))
            {
                SubmitTransaction(transaction);
            }
        }

        /// <summary>
        /// FinishTransaction does not wait for the post to finish; every exception raised here is
        /// caught and logged, so none reaches the caller.
        /// </summary>
        private async void SubmitTransaction(ITransaction transaction)
        {
            try
            {
                _log.LogInfo($"Submitting transaction {transaction.Id} to ReceiptHero.");
                using (var posService = new PointOfSaleService(_principal))
                {
                    var pointOfSale = posService.GetById(transaction.PointOfSaleId).Result;
                    // An unknown payment type makes the builder throw, which ends here in the
                    // catch block and means nothing is posted.
                    var json = JsonBuilder.FromTransaction(transaction, pointOfSale.Branch);
                    var response = await HttpClient.PostAsync(ReceiptHeroUrl, new StringContent(json, Encoding.UTF8, "application/json"));
                    _log.LogDebug($"Transaction {transaction.Id} was converted to {json}.");
                    if (response.IsSuccessStatusCode)
                    {
                        // This interpolation reads TransactionStatusCodeId, so the status code is
                        // looked up or created before the update call below.
                        _log.LogInfo($"Successfully submitted transaction {transaction.Id} to ReceiptHero, now setting status code {TransactionStatusCodeId}.");
                        using (var transactionService = new TransactionService(_principal))
                        {
                            var setTransactionResult = transactionService.SetTransactionStatusCode(transaction.Id, TransactionStatusCodeId);
                            // The update counts as done only when the call succeeded and also
                            // returned true.
                            if (!setTransactionResult.IsSuccessful || !setTransactionResult.Result)
                            {
                                _log.LogError($"Failed to set transaction status code {TransactionStatusCodeId} for transaction {transaction.Id}: {setTransactionResult.ErrorMessage}.");
                            }
                        }
                    }
                    else
                    {
                        // The response body is read only when present, so the log shows the
                        // server's error text when there is one.
                        var content = response.Content != null ? await response.Content.ReadAsStringAsync() : null;
                        _log.LogError($"Failed to post transaction {transaction.Id}. Status code: {response.StatusCode}, content: {content}");
                    }
                }

            }
            catch (Exception e)
            {
                _log.LogError($"Error Submitting transaction {transaction.Id} to ReceiptHero.", e);
            }
        }

        private byte GetOrCreateTransactionStatusCode()
        {
            if (!_transactionStatusCodeId.HasValue)
            {
                using(var statusCodeService = new TransactionStatusCodeService(_principal))
                {
                    // The status code is found by its German title, and the first match is used.
                    _transactionStatusCodeId = statusCodeService.GetAll(x => x.Title_de == StatusCodeTitle).Result.FirstOrDefault()?.Id;
                    if (!_transactionStatusCodeId.HasValue)
                    {
                        // Example: existing ids 1, 2 and 5 give max 5, so the new id is 6; with no
                        // codes at all, maxId is null and the new id is 1.
                        var maxId = statusCodeService.GetAll().Result.Max(x => (byte?)x.Id);
                        var nextId = (byte)((maxId ?? 0) + 1);
                        // The id returned by Create is cached, not nextId, so the stored value is
                        // whatever the service reports.
                        _transactionStatusCodeId = statusCodeService.Create(new TransactionStatusCode
                        {
                            Id = nextId,
                            Title_de = StatusCodeTitle
                        }).Result;
                    }
                }
            }
            return _transactionStatusCodeId.Value;
        }
    }
}
