/*
 * Plain data shapes shared by the reader and setup code: a target source, tracked orders with
 * their refund requests, a per-order read result, and a schema contract of column metadata, keyed
 * sets and projections. It also holds a row-and-column table, a command descriptor with SQL,
 * limits and parameters, and an exception type that carries a failure code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;

namespace TalriNix {
  public sealed class Target { public string sourceHost, instance, book, workshop, liabilityAccount; public bool enrollmentValidated; }
  public sealed class RefundRequest { public string refundId, reference, requestedAt; public int amountCents; }
  public sealed class TrackedOrder { public string orderId, reference, phone, packageCode, book, boundCashSaleKey, boundPaymentKey; public int amountCents; public string[] trackedCreditNoteKeys, trackedRefundKeys; public RefundRequest[] refundRequests; }
  public sealed class Result {
    public string orderId, observedAt, sourceSchemaHash;
    public Dictionary<string, object> capture;
    /// <summary>
    /// Starts as "unavailable", so a Result whose status is never set reads as unavailable rather
    /// than null.
    /// </summary>
    public string readStatus = "unavailable";
    internal string failureCategory;
    /// <summary>
    /// Internal flag; the setup bridge checks the same-named flag on ConfigurationEvidence to
    /// decide whether source cleanup was confirmed.
    /// </summary>
    internal bool cleanupConfirmed;
  }

  internal sealed class Metadata { public string table, column, systemType; public int maxLengthBytes, precision, scale; public bool nullable; }
  internal sealed class ColumnSpec { public string name, kind, systemType; public int maxLengthBytes, precision, scale, wireMaxLength; public bool nullable; }
  /// <summary>
  /// Describes one keyed row set: its table, alias, key column, row limit and the columns it
  /// projects.
  /// </summary>
  internal sealed class SetSpec { public string table, alias, key; public int limit; public ColumnSpec[] columns; }
  internal sealed class Contract {
    public int schema, maxKeysPerSet;
    public string metadataHash;
    public string[] setOrder;
    public Metadata[] metadata;
    public Dictionary<string, SetSpec> sets;
    public Dictionary<string, string> projections;
  }
  internal sealed class Table { public readonly List<object[]> Rows = new List<object[]>(); public string[] Columns; }
  internal sealed class Command { public string kind, sql; public int maxSets, maxRows, timeout; public Dictionary<string, object> parameters = new Dictionary<string, object>(); }
  /// <summary>
  /// The failure reason is kept only in code; no exception message is set.
  /// </summary>
  internal sealed class Unavailable : Exception { public readonly string code; public Unavailable(string c) { code = c; } }
}
