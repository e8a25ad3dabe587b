/*
 * Declares the contracts for batch and setup work: remote calls that take an action and a body and
 * return a dictionary, stores that load, save and finish pending records (the batch store also
 * reads and writes pages by index), and a legacy SQL session that opens, begins, selects with a
 * row cap and rolls back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace TorroLix {
    internal interface IBatchEndpoint {
        Dictionary<string, object> Call(string action, string body, CancellationToken token);
    }

    internal interface IBatchStore {
        BatchPending Load();
        void Save(BatchPending p);
        string ReadPage(BatchPending p, int page);
        void WritePage(BatchPending p, int page, string raw);
        void Complete(BatchPending p);
        void Reject(BatchPending p, string reason);
    }

    internal interface ILegacySession : IDisposable {
        Task Open(CancellationToken token);
        Task Begin(CancellationToken token);
        DataTable Select(string sql, int maxRows, Action<SqlParameterCollection> parameters, CancellationToken token);
        Task Rollback(CancellationToken token);
    }

    internal interface ISetupApi {
        Dictionary<string, object> Call(string action, string body, CancellationToken token);
    }

    internal interface ISetupStore {
        SetupPending Load();
        void Save(SetupPending p);
        void Archive(SetupPending p, string status);
    }

    /// <summary>
    /// The explicit numbers fix each state's integer value, so stored or compared integers keep
    /// their meaning if members are reordered.
    /// </summary>
    internal enum SetupStepState {
        Idle = 0,
        Continue = 1,
        Complete = 2,
        Held = 3,
    }
}
