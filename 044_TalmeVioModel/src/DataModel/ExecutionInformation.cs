/*
 * Records the progress of an operation on one connection: its status, its message or exception,
 * and the action to take when it completes or faults.
 */
using System;
using System.Threading.Tasks;

namespace TalmeVio.Model.DataModel
{
    public class ExecutionInformation
    {
        public enum Actions { None, Recalculate }

        /// <summary>
        /// The connection id is fixed at construction; every other property is set as the operation
        /// progresses.
        /// </summary>
        public ExecutionInformation(int connId)
        {
            ConnectionID = connId;
        }

        public int ConnectionID { get; private set; }
        public string OperationID { get; set; }
        public TaskStatus Status { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public Actions PostComplete { get; set; }
        public Actions PostFault { get; set; }
        public bool CompletesAsynchronously { get; set; }
    }
}
