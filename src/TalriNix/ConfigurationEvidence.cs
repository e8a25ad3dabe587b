/*
 * Plain data holders: one describes an expected configuration contract with schema, hashes, set
 * order, metadata, sets and queries, and the other carries evidence facts about a book, preset
 * with fixed identity fields and a status that reads as unavailable until something fills it in.
 */
using System.Collections.Generic;

namespace TalriNix {
internal sealed class ConfigurationContract {
    public int schema;
    public string metadataHash;
    public string expectedTestSaleKey;
    public string[] setOrder;
    public Metadata[] metadata;
    public Dictionary<string, SetSpec> sets;
    public Dictionary<string, string> queries;
}

public sealed class ConfigurationEvidence {
    public int schema = 1; public string artifact = "galsaren-setup-facts";
    public string sourceHost = "desktop-host.example"; public string instance = "A2006";
    /// <summary>
    /// readStatus starts as "unavailable", so evidence that is never filled in does not report a
    /// successful read.
    /// </summary>
    public string book; public string observedAt; public string readStatus = "unavailable"; public string failureCategory;
    public string contractHash = ConfigurationPin.Sha256;
    public string schemaHash;
    internal bool cleanupConfirmed; public bool financialCapabilitiesEnabled; public bool sourcePolicyApproved;
    public Dictionary<string, int> counts; public Dictionary<string, object> rows;
    public object[] additionalMetadata;
    /// <summary>
    /// Each new instance lists all seven topics that this evidence does not establish.
    /// </summary>
    public string[] unverified = new [] {"home_currency_setting_value","global_bonus_calculation_mode","voucher_tax_treatment","account_type_semantics","payment_method_settlement_semantics","legal_company_validation","all_branch_schema_parity"};
}

}
