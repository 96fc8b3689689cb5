namespace FapiProtocol.Core.Models
{
    /// <summary>
    /// Carries the counter value handed to TransactionCounterChanged handlers.
    /// </summary>
    public class TransactionCounterChangedArgs
    {
        public int TransactionCounter { get; }

        public TransactionCounterChangedArgs(int transactionCounter)
        {
            TransactionCounter = transactionCounter;
        }
    }
}
