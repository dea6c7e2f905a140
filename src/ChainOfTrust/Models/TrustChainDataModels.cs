using ChainOfTrust.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ChainOfTrust.Models
{
    /// <summary>
    /// License information model as present on trust chain.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// LicenseInfo's fields sit inside OpenEntryDataModel and are serialized with the rest of
        /// its payload.
        /// </summary>
        public string UserId { get; set; }
        public string ClientId { get; set; }
        public string PurchaseOrder { get; set; }
        /// <summary>
        /// DateTime values go through IsoDateTimeConverter in TrustChainUtil, so the DateTimeKind
        /// affects the text written.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
        public DateTime IssueDate { get; set; }
        public FeatureSet FeatureSet { get; set; }
    }

    /// <summary>
    /// Feature set present on given trust chain model.
    /// </summary>
    public class FeatureSet
    {
        /// <summary>
        /// Each flag turns one product feature on; a missing JSON field reads as false.
        /// </summary>
        public bool HasXplorer { get; set; }
        public bool HasEditor { get; set; }
    }

    /// <summary>
    /// Init entry trust chain model.
    /// </summary>
    public class InitEntryDataModel
    {
        /// <summary>
        /// Signature of key on trust chain.
        /// </summary>
        public string ServerPublicKey { get; set; }
    }

    /// <summary>
    /// Open entry trust chain model.
    /// </summary>
    public class OpenEntryDataModel
    {
        /// <summary>
        /// Corresponding license information.
        /// </summary>
        public LicenseInfo LicenseInfo { get; set; }

        /// <summary>
        /// Signature of the complete license
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// Indicates whether there was an overage on allocated license.
        /// </summary>
        public bool IsOverage { get; set; }

        /// <summary>
        /// Key to encrypt/encode data with current state.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Pointer to the previous item on chain.
        /// </summary>
        public string PreviousSignature { get; set; }
    }

    /// <summary>
    /// Grant entry data model
    /// </summary>
    public class GrantEntryDataModel
    {
        /// <summary>
        /// Open item signature.
        /// </summary>
        public string OpenSignature { get; set; }
        /// <summary>
        /// Origin signature.
        /// </summary>
        public string OriginSignature { get; set; }
        /// <summary>
        /// Grant activation date.
        /// <remarks>
        /// Defaults to grant date.
        /// </remarks>
        /// </summary>
        public DateTime? StartDate { get; set; }
        /// <summary>
        /// Grant expiration date.
        /// <remarks>
        /// Defaults to 48 hours after grant date.
        /// </remarks>
        /// </summary>
        public DateTime? ExpirationDate { get; set; }
        /// <summary>
        /// Machine identifier
        /// </summary>
        public string MachineKey { get; set; }
        /// <summary>
        /// Complete path to project
        /// </summary>
        public string Workspace { get; set; }
        /// <summary>
        /// Server identifier.<br/>
        /// Will be signed by the server.
        /// </summary>
        public string ServerId { get; set; }
        /// <summary>
        /// User identifier
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// Client device
        /// </summary>
        public string Device { get; set; }
        /// <summary>
        /// Client project name
        /// </summary>
        public string Project { get; set; }
        /// <summary>
        /// Product indentifier
        /// </summary>
        public string Product { get; set; }
        /// <summary>
        /// Client IP address
        /// </summary>
        public string IpAddress { get; set; }
        /// <summary>
        /// Key to encrypt/encode data with current state.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Pointer to the previous item on chain.
        /// </summary>
        public string PreviousSignature { get; set; }
    }

    /// <summary>
    /// Return entry data model
    /// </summary>
    public class ReturnEntryDataModel
    {
        /// <summary>
        /// Holds a whole TrustChainItem inside the payload; its PreviousItem is not serialized
        /// because of JsonIgnore.
        /// </summary>
        public TrustChainItem TrustChain { get; set; }
        /// <summary>
        /// Pointer to the previous item on chain.
        /// </summary>
        public string PreviousSignature { get; set; }
    }

    /// <summary>
    /// Release entry data model.
    /// </summary>
    public class ReleaseEntryDataModel
    {
        /// <summary>
        /// The grant being released, stored whole; OpenSignature points at the license open entry.
        /// </summary>
        public TrustChainItem GrantItem { get; set; }
        /// <summary>
        /// Signature of the license open entry this release belongs to.
        /// </summary>
        public string OpenSignature { get; set; }
        /// <summary>
        /// Pointer to the previous item on chain.
        /// </summary>
        public string PreviousSignature { get; set; }
    }

    /// <summary>
    /// Reserve entry data model
    /// </summary>
    public class ReserveEntryDataModel
    {
        /// <summary>
        /// References the license's open signature.
        /// </summary>
        public string OpenSignature { get; set; }
        /// <summary>
        /// Scopes are: Site, Save, Visit, Screen
        /// </summary>
        public string Scope { get; set; }
        /// <summary>
        /// Creator's userID.
        /// </summary>
        public string CreatorId { get; set; }
        /// <summary>
        /// Start date of the lock.<br/>
        /// Defaults to current date when not given.
        /// </summary>
        public DateTime StartDate { get; set; }
        /// <summary>
        /// Expiration date of the lock.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
        /// <summary>
        /// References the grant item's signature.
        /// </summary>
        public string Target { get; set; }
        /// <summary>
        /// Pointer to the previous item on chain.
        /// </summary>
        public string PreviousSignature { get; set; }
    }

    /// <summary>
    /// Close entry data model
    /// </summary>
    public class CloseEntryDataModel
    {
        /// <summary>
        /// Signature of the entry being closed.
        /// </summary>
        public string Signature { get; set; }
        /// <summary>
        /// Pointer to the previous item on chain.
        /// </summary>
        public string PreviousSignature { get; set; }
    }

    /// <summary>
    /// Receive entry data model
    /// </summary>
    public class ReceiveEntryDataModel
    {
        /// <summary>
        /// The origin server which send the items
        /// </summary>
        public string OriginServer { get; set; }
        /// <summary>
        /// Grant items
        /// </summary>
        public List<TrustChainItem> GrantItems { get; set; }
        /// <summary>
        /// Pointer to the previous item on chain.
        /// </summary>
        public string PreviousSignature { get; set; }
    }

    /// <summary>
    /// Basic chain element representation used by the chain documentation API.
    /// </summary>
    public class ApiChainItem
    {
        /// <summary>
        /// ApiChainItem mirrors TrustChainItem but names the link PrevSignature, so JSON field
        /// names differ from TrustChainItem's.
        /// </summary>
        public string SelfSignature { get; set; }
        public string PrevSignature { get; set; }
        /// <summary>
        /// Same UTF-8 JSON bytes as TrustChainData.Payload; in JSON they are written as base64.
        /// </summary>
        public byte[] Payload { get; set; }
        /// <summary>
        /// Serialized by Newtonsoft as the enum's integer value unless a converter is added.
        /// </summary>
        public Classifications Classification { get; set; }
        public DateTime CreationDate { get; set; }
    }
}
