// Stand-in for the POS host's core library: its sales and master data.
using Zalrotor.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace Zalrotor.Core.Interfaces
{
    public interface ITransaction
    {
        int Id { get; }
        int PointOfSaleId { get; }
        decimal Amount { get; }
        DateTime SaleTime { get; }
        IEnumerable<ITransactionArticle> TransactionArticles { get; }
        IEnumerable<ITransactionPayment> TransactionPayments { get; }
    }

    public interface ITransactionArticle
    {
        int ArticleId { get; }
        string Title { get; }
        decimal Quantity { get; }
        string UnitDescription { get; }
        decimal UnitPrice { get; }
        decimal Price { get; }
        decimal NetPrice { get; }
        decimal TaxRate { get; }
        decimal Discount { get; }
        decimal DiscountPercent { get; }
        string DiscountTitle { get; }
    }

    public interface ITransactionPayment
    {
        int PaymentTypeId { get; }
        decimal Amount { get; }
        decimal ExchangeRate { get; }
        DateTime? EftTrxDateTime { get; }
        string EftCardType { get; }
        string EftCardNumber { get; }
        string EftTerminalId { get; }
        string EftTrxRef { get; }
        string EftAuthNumber { get; }
    }
}

namespace Zalrotor.Core.Entities
{
    public class PaymentType
    {
        public int Id { get; set; }
        public bool IsCash { get; set; }
        public byte PaymentProcessing { get; set; }
    }

    public class Branch
    {
        public string Name { get; set; }
        public string Street { get; set; }
        public string StreetNumber { get; set; }
        public string Place { get; set; }
        public string Zip { get; set; }
        public string CountryIsoCode { get; set; }
    }

    public class PointOfSale
    {
        public int Id { get; set; }
        public Branch Branch { get; set; }
    }

    public class TransactionStatusCode
    {
        public byte Id { get; set; }
        public string Title_de { get; set; }
    }

    public class Transaction : ITransaction
    {
        public int Id { get; set; }
        public int PointOfSaleId { get; set; }
        public decimal Amount { get; set; }
        public DateTime SaleTime { get; set; }
        public List<TransactionArticle> TransactionArticles { get; set; } = new List<TransactionArticle>();
        public List<TransactionPayment> TransactionPayments { get; set; } = new List<TransactionPayment>();
        public byte? TransactionStatusCodeId { get; set; }

        IEnumerable<ITransactionArticle> ITransaction.TransactionArticles
        {
            get { return TransactionArticles; }
        }

        IEnumerable<ITransactionPayment> ITransaction.TransactionPayments
        {
            get { return TransactionPayments; }
        }
    }

    public class TransactionArticle : ITransactionArticle
    {
        public int ArticleId { get; set; }
        public string Title { get; set; }
        public decimal Quantity { get; set; }
        public string UnitDescription { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Price { get; set; }
        public decimal NetPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal Discount { get; set; }
        public decimal DiscountPercent { get; set; }
        public string DiscountTitle { get; set; }
    }

    public class TransactionPayment : ITransactionPayment
    {
        public int PaymentTypeId { get; set; }
        public decimal Amount { get; set; }
        public decimal ExchangeRate { get; set; } = 1M;
        public DateTime? EftTrxDateTime { get; set; }
        public string EftCardType { get; set; }
        public string EftCardNumber { get; set; }
        public string EftTerminalId { get; set; }
        public string EftTrxRef { get; set; }
        public string EftAuthNumber { get; set; }
    }
}
