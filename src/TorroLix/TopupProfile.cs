/*
 * Plain data holders: a top-up profile with its coverage start and sequence, and a pending entry
 * that links a sequence to a snapshot id and page count.
 */
using System.Data.Odbc;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorroLix
{
    public sealed class TopupProfile
    {
        public string workshop;
        public string book;
        public string branchName;
        public string coverageStart;
        public long sequence;
    }

    public sealed class TopupPending
    {
        public long Sequence;
        public string SnapshotId;
        public int Pages;
    }
}
