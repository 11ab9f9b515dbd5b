// Stand-in for the POS host's core library: its services, over the in-memory Database instead of
// the host's database.
using Zalrotor.Core.Authentication;
using Zalrotor.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zalrotor.Core.Services
{
    public class ServiceResult<T>
    {
        public bool IsSuccessful { get; set; }
        public T Result { get; set; }
        public string ErrorMessage { get; set; }
    }

    public abstract class ServiceBase : IDisposable
    {
        protected ServiceBase(IZalrotorPrincipal principal)
        {
        }

        public void Dispose()
        {
        }
    }

    public class PaymentTypeService : ServiceBase
    {
        public PaymentTypeService(IZalrotorPrincipal principal) : base(principal)
        {
        }

        public Task<IEnumerable<PaymentType>> GetAll()
        {
            return Task.FromResult<IEnumerable<PaymentType>>(Database.PaymentTypes.ToList());
        }
    }

    public class PointOfSaleService : ServiceBase
    {
        public PointOfSaleService(IZalrotorPrincipal principal) : base(principal)
        {
        }

        public Task<PointOfSale> GetById(int id)
        {
            var pointOfSale = Database.PointsOfSale.FirstOrDefault(x => x.Id == id);
            if (pointOfSale == null)
            {
                return Task.FromException<PointOfSale>(new KeyNotFoundException($"Point of sale {id} not found."));
            }
            return Task.FromResult(pointOfSale);
        }
    }

    public class TransactionStatusCodeService : ServiceBase
    {
        public TransactionStatusCodeService(IZalrotorPrincipal principal) : base(principal)
        {
        }

        public Task<IEnumerable<TransactionStatusCode>> GetAll()
        {
            return GetAll(x => true);
        }

        public Task<IEnumerable<TransactionStatusCode>> GetAll(Func<TransactionStatusCode, bool> predicate)
        {
            return Task.FromResult<IEnumerable<TransactionStatusCode>>(Database.TransactionStatusCodes.Where(predicate).ToList());
        }

        public Task<byte> Create(TransactionStatusCode code)
        {
            Database.TransactionStatusCodes.Add(code);
            return Task.FromResult(code.Id);
        }
    }

    public class TransactionService : ServiceBase
    {
        public TransactionService(IZalrotorPrincipal principal) : base(principal)
        {
        }

        /// <summary>
        /// Fails for an unknown status code; Result is false when the sale is not found.
        /// </summary>
        public ServiceResult<bool> SetTransactionStatusCode(int transactionId, byte statusCodeId)
        {
            if (!Database.TransactionStatusCodes.Any(x => x.Id == statusCodeId))
            {
                return new ServiceResult<bool> { ErrorMessage = $"Unknown status code {statusCodeId}" };
            }
            var transaction = Database.Transactions.FirstOrDefault(x => x.Id == transactionId);
            if (transaction == null)
            {
                return new ServiceResult<bool> { IsSuccessful = true, ErrorMessage = $"Transaction {transactionId} not found" };
            }
            transaction.TransactionStatusCodeId = statusCodeId;
            return new ServiceResult<bool> { IsSuccessful = true, Result = true };
        }
    }
}
