// Stand-in for the POS host's core library: context, logging, settings encryption and the
// in-memory data that stands in for the host's database.
using Zalrotor.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zalrotor.Core
{
    public enum ePaymentProcessing
    {
        Card = 1
    }

    public class CompanyDetails
    {
        public string Name { get; set; }
        public string UID { get; set; }
    }

    public class Config
    {
        public CompanyDetails CompanyDetails { get; } = new CompanyDetails();
    }

    /// <summary>
    /// What the host knows of the company it runs for; the host fills it in at start.
    /// </summary>
    public class ContextIdentity
    {
        public static ContextIdentity Current { get; } = new ContextIdentity();

        public Config Config { get; } = new Config();

        public string DefaultCurrencyIsoCode { get; set; }
    }

    public static class Database
    {
        public static List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public static List<PointOfSale> PointsOfSale { get; } = new List<PointOfSale>();
        public static List<TransactionStatusCode> TransactionStatusCodes { get; } = new List<TransactionStatusCode>();
        public static List<Transaction> Transactions { get; } = new List<Transaction>();
    }

    public class LogManager
    {
        private readonly string _name;

        public LogManager(Type type)
        {
            _name = type.Name;
        }

        public void LogDebug(string message)
        {
            Write("DEBUG", message);
        }

        public void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public void LogError(string message)
        {
            Write("ERROR", message);
        }

        public void LogError(string message, Exception exception)
        {
            Write("ERROR", $"{message} {exception.Message}");
        }

        private void Write(string level, string message)
        {
            Console.WriteLine($"{level} {_name}: {message}");
        }
    }

    /// <summary>
    /// The host's encryption of its settings: AES with the host's key, the random IV in front of
    /// the cipher text, and a marker by which an encrypted value is known.
    /// </summary>
    public static class StringEncryption
    {
        private const string Marker = "encrypted:";

        private static readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes("Zalrotor host settings"));

        public static bool IsStringEncrypted(this string value)
        {
            return value.StartsWith(Marker, StringComparison.Ordinal);
        }

        public static string EncryptString(this string value)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                var cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
                return Marker + Convert.ToBase64String(aes.IV.Concat(cipherText).ToArray());
            }
        }

        public static string GetDecryptedOrPlainString(this string value)
        {
            if (!value.IsStringEncrypted())
            {
                return value;
            }
            var data = Convert.FromBase64String(value.Substring(Marker.Length));
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                var ivLength = aes.BlockSize / 8;
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.Skip(ivLength).ToArray(), data.Take(ivLength).ToArray()));
            }
        }
    }
}
