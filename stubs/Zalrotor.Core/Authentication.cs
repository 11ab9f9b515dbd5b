// Stand-in for the POS host's core library: the principal the services act for, and the base
// class of the host's transaction-logger extensions.
using Zalrotor.Core.Interfaces;

namespace Zalrotor.Core.Authentication
{
    public interface IZalrotorPrincipal
    {
    }

    public class AdminPrincipal : IZalrotorPrincipal
    {
    }
}

namespace Zalrotor.Core.Definitions
{
    /// <summary>
    /// The host creates each extension with its parameterless constructor and calls
    /// FinishTransaction for every finished sale.
    /// </summary>
    public abstract class ExtendedTransactionLoggerBase
    {
        public abstract void FinishTransaction(ITransaction transaction);
    }
}
