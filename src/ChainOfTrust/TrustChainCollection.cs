/*
 * Keeps an append-only chain of license entries as a singly linked list, walked from Last back
 * through PreviousItem. Each new entry is RSA-signed over its serialized payload followed by the
 * previous entry's signature, using this instance's key. Open entries hold licenses. Reserve,
 * Grant, Release and Close entries point at other entries by signature and are mirrored in
 * in-memory lookup tables, which OpenIsAvailable reads to decide whether a license can be used.
 * Receive and ProcessReturn bring in entries exported by another chain. After loading stored
 * items, call ReinitializeTrustChain so the links and tables are rebuilt before any availability
 * query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Reflection;
using ChainOfTrust.Util;
using ChainOfTrust.Models;

namespace ChainOfTrust
{
    /// <summary>
    /// Every mutating method appends through AddNewEntry, so Last always points at the newest item
    /// and every search runs newest to oldest.
    /// </summary>
    public sealed class TrustChainCollection
    {
        /// <summary>
        /// The root item, which has no previous signature. It is set by InitializeNewTrustChain, by
        /// ReinitializeTrustChain, or by the first AddNewEntry on an empty chain.
        /// </summary>
        public TrustChainItem First { get; private set; }
        /// <summary>
        /// Tail of the chain. Open, Reserve, Receive and the other appenders read
        /// Last.SelfSignature, so the chain must be initialized or reinitialized before they are
        /// called.
        /// </summary>
        public TrustChainItem Last { get; private set; }
        private readonly string _eventLogFolderPath;
        /// <summary>
        /// Both key halves are exported from the same provider in the constructor.
        /// </summary>
        private readonly RSAParameters _publicKey;
        /// <summary>
        /// Used both for signing in Sign and for checking the chain's own entries in
        /// ValidateSignatureInternal.
        /// </summary>
        private readonly RSAParameters _privateKey;
        /// <summary>
        /// XML form of the public half. It is written into the Init entry so that another chain can
        /// verify this one in ProcessReturn.
        /// </summary>
        public string PublicKeyXml { get; private set; }
        private readonly RsaUtil _rsaUtil;
        private readonly string _machineKey;
        /// <summary>
        /// Embedded public key XML. VerifyOrigin checks every Open's inner signature against it, so
        /// only Opens signed with the matching private key pass, and IsMainChain compares this
        /// chain's own key with it.
        /// </summary>
        private const string mtPubKey = "<RSAKeyValue><Modulus>wnx2J0LLGKspDvcod+yRsVxiIe39noKohBwF/GHnu4DkvgcJpHuYHNk6v47A2zsefjI90qSBDdmMxhn0y6zwscAGOUZTJDgNiFKWek0ZimuarRVWIkqZj57qb3Tpvgf/T34EAjGQ/skmQg4ZYLBNuzmTyiPm7cCsyujUYQfn5ojqFx2snfxGDNHlp2fFyu92QneZexrioNDCTeNzhLNlbMH7iBHF1FENmg6FGnivtCaUdbgMZv51zYKp5zprQHFG/lvs+a21qYSTrLZHZLb5RGrBtTNZx60o9YXKfN52DgyBdskT7fuYtds5P29PbrI9kpc8yMVLIAtgdWokhZuQJQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Self-signatures of entries named by a Close entry. Being in this list is what makes an
        /// entry count as closed. It is a List, so the same signature can appear more than once;
        /// Contains still answers correctly.
        /// </summary>
        public List<string> ClosedItemSignatures = new List<string>();
        /// <summary>
        /// Keyed by the Release entry's own signature, with the Open's signature as the value.
        /// While the key itself is not closed, the Open is blocked.
        /// </summary>
        public Dictionary<string, string> ReleasedOpenItemSignatures = new Dictionary<string, string>();
        /// <summary>
        /// Same layout for Reserve entries. They block the Open unless a caller passes
        /// accessReserves.
        /// </summary>
        public Dictionary<string, string> ReservedOpenItemSignatures = new Dictionary<string, string>();
        /// <summary>
        /// Same layout for Grant entries. Closing the grant's own signature lifts its block on the
        /// Open.
        /// </summary>
        public Dictionary<string, string> GrantedOpenItemSignatures = new Dictionary<string, string>();
        /// <summary>
        /// Filled by SetTrustChainProperties and Open. OpenIsAvailable does not read it; it
        /// recomputes availability from the other tables.
        /// </summary>
        public List<string> AvailableOpenItems = new List<string>();
        /// <summary>
        /// Keyed by the local Open entry's self-signature, mapping it to the Receive entry and the
        /// grant that brought it in. Dictionary.Add throws if the same Open is mapped twice.
        /// </summary>
        public Dictionary<string, ReceiveGrant> ReceivedOpens = new Dictionary<string, ReceiveGrant>();

        /// <summary>
        /// The key is chosen in this order: explicit rsaKey XML, then the key file, then a newly
        /// generated key that is saved to the file. The chain stays empty unless initialize is
        /// true.
        /// </summary>
        public TrustChainCollection(string eventLogFolderPath = null, string rsaKey = null, bool initialize = false, string rsaFilepath = null, string machineKey = null)
        {
            _machineKey = machineKey;
            _rsaUtil = new RsaUtil();
            // Used only by InitializeEventLogFolder.
            if (string.IsNullOrEmpty(eventLogFolderPath)) {
                _eventLogFolderPath = @"..\logs\trustChain\";
            } else {
                _eventLogFolderPath = eventLogFolderPath;
            }
            string rsaFolder = "";

            // Only the default file path sets rsaFolder, so when a caller supplies a file path,
            // its folder must already exist.
            if (string.IsNullOrEmpty(rsaFilepath))
            { 
                rsaFolder = @"C:\logs\trustChain\";
                rsaFilepath = rsaFolder + @"rsaKey.txt";
            }

            // The provider starts with a fresh 2048-bit key pair. It is replaced whenever an XML
            // key is imported below.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

            if (string.IsNullOrEmpty(rsaKey)) {
                if (!string.IsNullOrEmpty(rsaFolder))
                {
                    Directory.CreateDirectory(rsaFolder);
                }

                // If a saved key exists it is reused, so signatures stay verifiable across
                // restarts. Otherwise the generated pair is persisted.
                if(File.Exists(rsaFilepath))
                {
                    rsaKey = File.ReadAllText(rsaFilepath);
                    _rsaUtil.FromXmlString(rsa, rsaKey);
                } else
                {
                    // Written with private parameters included, so a later load restores the same
                    // signing key.
                    File.WriteAllText(rsaFilepath, _rsaUtil.ToXmlString(rsa, true));
                }
                _publicKey = rsa.ExportParameters(false);
                _privateKey = rsa.ExportParameters(true);
                PublicKeyXml = _rsaUtil.ToXmlString(rsa, false);
            } else {
                _rsaUtil.FromXmlString(rsa, rsaKey);
                _publicKey = rsa.ExportParameters(false);
                _privateKey = rsa.ExportParameters(true);
                PublicKeyXml = _rsaUtil.ToXmlString(rsa, false);
            }

            // Without initialize, the caller must call InitializeNewTrustChain or
            // ReinitializeTrustChain before appending entries, because the appenders dereference
            // Last.
            if (initialize) {
                InitializeNewTrustChain();
            }
        }

        /// <summary>
        /// Plain string equality, so a key that is equivalent but formatted differently in XML
        /// gives false.
        /// </summary>
        public bool IsMainChain()
        {
            return PublicKeyXml == mtPubKey;
        }


        /// <summary>
        /// Expects an empty chain. AddNewEntry then builds an Init item with an empty previous
        /// signature that carries this chain's public key.
        /// </summary>
        public void InitializeNewTrustChain()
        {
            InitEntryDataModel initData = new InitEntryDataModel();
            initData.ServerPublicKey = PublicKeyXml;
            First = AddNewEntry(GenerateNewTrustChainData(initData), Classifications.Init);
            Last = First;
        }

        /// <summary>
        /// Relinks a flat list of stored items into a chain. It starts at the first item with an
        /// empty PreviousSignature and repeatedly takes the item whose PreviousSignature equals the
        /// current tail's SelfSignature. For example, [B(prev=A), A(prev=""), C(prev=B)] yields A,
        /// then B, then C. The caller's list is consumed.
        /// </summary>
        public void ReinitializeTrustChain(List<TrustChainItem> trustChainItems)
        {
            var firstIndex = trustChainItems.FindIndex(item => string.IsNullOrEmpty(item.PreviousSignature));
            // With no root item, the chain and the tables are left unchanged.
            if (firstIndex == -1)
                return;
            Last = First = trustChainItems.ElementAt(firstIndex);
            trustChainItems.RemoveAt(firstIndex);
            var prev = Last;
            while(trustChainItems.Count > 0)
            {
                // If two items claim the same predecessor, only the first one in list order is
                // linked. Linking stops at the first gap, and any remaining items are dropped.
                var currIndex = trustChainItems.FindIndex(item => item.PreviousSignature == Last.SelfSignature);
                if (currIndex == -1)
                    break;
                Last = trustChainItems.ElementAt(currIndex);
                // Stored items arrive without object links, so PreviousItem is restored here.
                // Every backwards walk depends on it.
                Last.PreviousItem = prev;
                prev = Last;
                trustChainItems.RemoveAt(currIndex);
            }
            // The tables are added to, not cleared, so this expects an instance whose tables are
            // still empty; repeated dictionary keys would throw.
            SetTrustChainProperties();
        }
        /// <summary>
        /// Rebuilds the lookup tables by walking newest to oldest. By the time an Open is reached,
        /// every later Close, Release, Reserve and Grant has already been recorded, so the
        /// availability test sees them. Receive entries map their grants onto Opens anywhere in the
        /// chain.
        /// </summary>
        public void SetTrustChainProperties()
        {
            // Collected up front because Receive() appends its Opens after the Receive entry, so
            // during this backwards walk those Opens lie behind the walker.
            List<TrustChainItem> openItems = GetItemsByClassification(Classifications.Open);
            for (TrustChainItem iter = Last; iter != null; iter = iter.PreviousItem)
            {
                switch (iter.Classification)
                {
                    case Classifications.Init:
                    case Classifications.Return:
                        break;
                    case Classifications.Close:
                        var closeItem = DeserializeData<CloseEntryDataModel>(iter.Data.Payload);
                        ClosedItemSignatures.Add(closeItem.Signature);
                        break;
                    case Classifications.Release:
                        var releaseItem = DeserializeData<ReleaseEntryDataModel>(iter.Data.Payload);
                        ReleasedOpenItemSignatures.Add(iter.SelfSignature, releaseItem.OpenSignature);
                        break;
                    case Classifications.Reserve:
                        var reserveItem = DeserializeData<ReserveEntryDataModel>(iter.Data.Payload);
                        ReservedOpenItemSignatures.Add(iter.SelfSignature, reserveItem.OpenSignature);
                        break;
                    case Classifications.Grant:
                        var grantItem = DeserializeData<GrantEntryDataModel>(iter.Data.Payload);
                        GrantedOpenItemSignatures.Add(iter.SelfSignature, grantItem.OpenSignature);
                        break;
                    case Classifications.Open:
                        var openData = DeserializeData<OpenEntryDataModel>(iter.Data.Payload);
                        // No date check, and reserves count as blocking, so an Open with an
                        // unclosed reserve is left out of AvailableOpenItems.
                        if(OpenIsAvailable(iter, false, false))
                            AvailableOpenItems.Add(iter.SelfSignature);
                        break;
                    case Classifications.Receive:
                        FindOpensFromReceive(iter, openItems);
                        // Opens that are now mapped are removed, so an older Receive with a
                        // matching grant does not map them again (which would make Dictionary.Add
                        // throw).
                        openItems = ReduceOpenListByMappedReceives(openItems);
                        break;
                    default:
                        // An unknown classification stops the rebuild and leaves the tables partly
                        // filled.
                        throw new Exception("Unknown classification of item.");
                }
            }
        }

        /// <summary>
        /// Returns a new list of the Opens not yet present in ReceivedOpens. The input list is not
        /// modified.
        /// </summary>
        public List<TrustChainItem> ReduceOpenListByMappedReceives(List<TrustChainItem> openItems)
        {
            List<TrustChainItem> newItems = new List<TrustChainItem>();
            foreach(TrustChainItem item in openItems)
            {
                if (!ReceivedOpens.ContainsKey(item.SelfSignature))
                    newItems.Add(item);
            }
            return newItems;
        }

        //Specific to the API chains. Do not use for additional implementation.
        public string GetReceiveOrigin() {
            // Items come back newest first, so this uses the most recent Receive and the ServerId
            // of its first grant. If that Receive has no grants, First() throws.
            List<TrustChainItem> receiveItems = GetItemsByClassification(Classifications.Receive);
            if (receiveItems.Count < 1) {
                throw new Exception("No items were received from another chain");
            }
            TrustChainItem receiveItem = receiveItems.First();
            ReceiveEntryDataModel receiveData = DeserializeData<ReceiveEntryDataModel>(receiveItem.Data.Payload);
            var serverId = DeserializeData<GrantEntryDataModel>(receiveData.GrantItems.First().Data.Payload).ServerId;
            return serverId;
        }

        /// <summary>
        /// Signatures cover exactly these serialized bytes, so the serialization format must stay
        /// stable for old entries to keep verifying.
        /// </summary>
        public TrustChainData GenerateNewTrustChainData(object entryObject)
        {
            var entryData = new TrustChainData();
            entryData.Payload = SerializeData(entryObject);
            return entryData;
        }
        /// <summary>
        /// Grant and Reserve entries are resolved through their tables, and an entry missing from
        /// the table throws KeyNotFoundException. The result is null when the Open's signature is
        /// no longer in the chain, or for any other classification.
        /// </summary>
        public TrustChainItem GetDependentOpenItem(TrustChainItem item)
        {
            if (item.Classification == Classifications.Grant)
                return TryFindItemBySignature(GrantedOpenItemSignatures[item.SelfSignature]);
            if (item.Classification == Classifications.Reserve)
                return TryFindItemBySignature(ReservedOpenItemSignatures[item.SelfSignature]);
            if (item.Classification == Classifications.Open)
                return item;
            else
                return null;
        }

        // This method is specific to our Trust Chain and should not necessarily be used by other adoptees.
        public bool VerifyOrigin(TrustChainItem openItem, List<TrustChainItem> grantItems=null, string receiveSignature="")
        {
            // Grants are looked for in three places, in order: the named Receive entry, the
            // explicit grantItems, then every Receive in the chain. A match is a grant whose
            // OriginSignature equals the Open payload's Signature, and that signature is then
            // checked against the embedded key. With a receiveSignature, no match returns false
            // right away without trying the other places.
            if(!string.IsNullOrEmpty(receiveSignature))
            {
                var receiveItem = TryFindItemBySignature(receiveSignature);
                var receiveModel = DeserializeData<ReceiveEntryDataModel>(receiveItem.Data.Payload);
                foreach(var grantItem in receiveModel.GrantItems)
                {
                    var grantModel = DeserializeData<GrantEntryDataModel>(grantItem.Data.Payload);
                    var openModel = DeserializeData<OpenEntryDataModel>(openItem.Data.Payload);
                    if (grantModel.OriginSignature == openModel.Signature)
                        return ValidateSignatureExternal(openModel.Signature, openItem.Data.Payload, null, mtPubKey);
                }
                return false;
            }
            // If none of the explicit grants match, the search continues with the chain's own
            // Receive entries.
            if (grantItems != null)
            {
                foreach (var grantItem in grantItems)
                {
                    var grantModel = DeserializeData<GrantEntryDataModel>(grantItem.Data.Payload);
                    var openModel = DeserializeData<OpenEntryDataModel>(openItem.Data.Payload);
                    if (grantModel.OriginSignature == openModel.Signature)
                        return ValidateSignatureExternal(openModel.Signature, openItem.Data.Payload, null, mtPubKey);
                    
                }
            }

            List<TrustChainItem> receives = GetItemsByClassification(Classifications.Receive);
            foreach (var receive in receives) {
                var receiveEntry = DeserializeData<ReceiveEntryDataModel>(receive.Data.Payload);
                foreach (var grantEntry in receiveEntry.GrantItems) {
                    var grantModel = DeserializeData<GrantEntryDataModel>(grantEntry.Data.Payload);
                    var openModel = DeserializeData<OpenEntryDataModel>(openItem.Data.Payload);
                    // A null signature on either side ends the whole search with false, even if a
                    // later grant would match.
                    if (grantModel.OriginSignature == null || openModel.Signature == null) return false;
                    if (grantModel.OriginSignature == openModel.Signature) {
                        return ValidateSignatureExternal(openModel.Signature, openItem.Data.Payload, null, mtPubKey);
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Delegates to TrustChainUtil, so every payload in this class uses one encoding.
        /// </summary>
        public T DeserializeData<T>(byte[] payload)
        {
            return TrustChainUtil.DeserializeData<T>(payload);
        }
        public byte[] SerializeData(object data)
        {
            return TrustChainUtil.SerializeData(data);
        }
        /// <summary>
        /// Linear scan from the newest item, so the newest of any duplicates wins. Returns null
        /// when nothing matches.
        /// </summary>
        public TrustChainItem TryFindItemBySignature(string signature)
        {
            for(TrustChainItem iter = Last; iter != null; iter = iter.PreviousItem)
            {
                if (iter.SelfSignature == signature)
                    return iter;
            }
            return null;
        }
        /// <summary>
        /// For each Open, the first grant in this Receive whose OriginSignature equals the Open's
        /// inner Signature is recorded. Opens with no matching grant are skipped.
        /// </summary>
        public void FindOpensFromReceive(TrustChainItem receiveItem, List<TrustChainItem> openItems)
        {
            var receiveModel = DeserializeData<ReceiveEntryDataModel>(receiveItem.Data.Payload);
            foreach (var open in openItems)
            {
                var openModel = DeserializeData<OpenEntryDataModel>(open.Data.Payload);
                foreach (var grant in receiveModel.GrantItems)
                {
                    var grantModel = DeserializeData<GrantEntryDataModel>(grant.Data.Payload);
                    if (openModel.Signature == grantModel.OriginSignature)
                    {
                        ReceiveGrant receiveOpen = new ReceiveGrant();
                        receiveOpen.GrantSignature = grant.SelfSignature;
                        receiveOpen.ReceiveSignature = receiveItem.SelfSignature;
                        ReceivedOpens.Add(open.SelfSignature, receiveOpen);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Effective start is the later of the license IssueDate and, for received Opens, the
        /// grant's StartDate. For example, issued 1 Jan with a grant starting 1 Mar gives 1 Mar; a
        /// grant starting earlier, or with no StartDate, gives the IssueDate.
        /// </summary>
        public DateTime? GetOpenStartDate(TrustChainItem openItem)
        {
            OpenEntryDataModel openModel = DeserializeData<OpenEntryDataModel>(openItem.Data.Payload);
            if (!ReceivedOpens.ContainsKey(openItem.SelfSignature)){
                return openModel.LicenseInfo.IssueDate;
            }
            var receiveOpen = ReceivedOpens[openItem.SelfSignature];
            var receiveItem = TryFindItemBySignature(receiveOpen.ReceiveSignature);
            // A mapping that names a Receive no longer in the chain is treated as corrupt state.
            if (receiveItem == null)
                throw new Exception("Receive item not found in the Chain.");
            var receiveModel = DeserializeData<ReceiveEntryDataModel>(receiveItem.Data.Payload);
            var grant = receiveModel.GrantItems.FirstOrDefault(item => item.SelfSignature == receiveOpen.GrantSignature);
            if (grant == null)
                throw new Exception("Dictionary error: Receive item does not contain grants relevant to the given Open Item.");
            var grantModel = DeserializeData<GrantEntryDataModel>(grant.Data.Payload);
            // The grant's date counts only when the grant really derives from this Open and
            // narrows the window.
            if (grantModel.OriginSignature == openModel.Signature && grantModel.StartDate != null && grantModel.StartDate > openModel.LicenseInfo.IssueDate) { 
                return grantModel.StartDate;
            } else {
                return openModel.LicenseInfo.IssueDate;
            }
        }
        /// <summary>
        /// Effective expiry is the earlier of the license ExpirationDate and the received grant's
        /// ExpirationDate. For example, a license ending 31 Dec with a grant ending 30 Jun gives 30
        /// Jun.
        /// </summary>
        public DateTime GetOpenExpirationDate(TrustChainItem openItem)
        {
            OpenEntryDataModel openModel = DeserializeData<OpenEntryDataModel>(openItem.Data.Payload);
            if (!ReceivedOpens.ContainsKey(openItem.SelfSignature))
            {
                return openModel.LicenseInfo.ExpirationDate;
            }
            var receiveOpen = ReceivedOpens[openItem.SelfSignature];
            var receiveItem = TryFindItemBySignature(receiveOpen.ReceiveSignature);
            var receiveModel = DeserializeData<ReceiveEntryDataModel>(receiveItem.Data.Payload);
            var grant = receiveModel.GrantItems.FirstOrDefault(item => item.SelfSignature == receiveOpen.GrantSignature);
            var grantModel = DeserializeData<GrantEntryDataModel>(grant.Data.Payload);
            if (grantModel.OriginSignature == openModel.Signature && grantModel.ExpirationDate != null && grantModel.ExpirationDate < openModel.LicenseInfo.ExpirationDate)
            {
                // The cast cannot fail here because the condition already checked for null.
                return (DateTime)grantModel.ExpirationDate;
            }
            else
            {
                return openModel.LicenseInfo.ExpirationDate; 
            }

        }
        /// <summary>
        /// Runs its checks in order and returns false at the first block. First, the Open itself is
        /// closed (ignored when getClosed). Next comes any unclosed Release, then any unclosed
        /// Reserve (ignored when accessReserves), then any unclosed Grant, and finally the dates. A
        /// block ends only when the referring entry's own signature is closed: for Grant G on Open
        /// O, O stays blocked until Close(G.SelfSignature).
        /// </summary>
        public bool OpenIsAvailable(TrustChainItem openItem, bool accessReserves=false, bool checkDates=true, bool getClosed=false)
        {
            if (!getClosed)
            {
                if (ClosedItemSignatures.Contains(openItem.SelfSignature))
                    return false;
            }
             
            foreach(var releaseItem in ReleasedOpenItemSignatures)
            {
                if (releaseItem.Value == openItem.SelfSignature && !ClosedItemSignatures.Contains(releaseItem.Key))
                    return false;
            }

            if (!accessReserves)
            {
                foreach (var reserveItem in ReservedOpenItemSignatures)
                {
                    if (reserveItem.Value == openItem.SelfSignature && !ClosedItemSignatures.Contains(reserveItem.Key))
                        return false;
                }
            }

            foreach (var grantItem in GrantedOpenItemSignatures)
            {
                if (grantItem.Value == openItem.SelfSignature && !ClosedItemSignatures.Contains(grantItem.Key))
                    return false;
            }

            if (checkDates) {
                DateTime? startDate = GetOpenStartDate(openItem);
                // Both bounds are compared with DateTime.UtcNow, so stored dates are treated as
                // UTC. A null start date never blocks.
                if ((startDate != null && startDate > DateTime.UtcNow) || GetOpenExpirationDate(openItem) < DateTime.UtcNow)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Newest first, because the walk starts at Last.
        /// </summary>
        public List<TrustChainItem> GetItemsByClassification(Classifications classification)
        {
            List<TrustChainItem> items = new List<TrustChainItem>();
            for (TrustChainItem iter = Last; iter != null; iter = iter.PreviousItem)
            {
                if (iter.Classification == classification)
                    items.Add(iter);
            }
            return items;
        }
        /// <summary>
        /// OpenIsAvailable is applied first, then the feature filter when a FeatureSet is given.
        /// </summary>
        public List<TrustChainItem> GetAvailableOpenItems(bool accessReserves, bool checkDates, bool getClosed, FeatureSet featureSet=null)
        {
            
            
            List<TrustChainItem> availableOpenItems = new List<TrustChainItem>();
                
            foreach(var openItem in GetItemsByClassification(Classifications.Open))
            {
              
                if (OpenIsAvailable(openItem, accessReserves, checkDates, getClosed))
                {
                   
                    if (featureSet != null)
                    {
                        if(HasRequiredFeatures(openItem, featureSet))
                            availableOpenItems.Add(openItem);
                    }
                    else
                        availableOpenItems.Add(openItem);
                }
            }
            return availableOpenItems;
        }
        /// <summary>
        /// This query also writes: for each expired reserve it finds, a Close entry is appended
        /// during the loop. Appending is possible here because the loop runs over a separate list.
        /// With isAvailable, a reserve is kept only when OpenIsAvailable on its Open passes with
        /// the default arguments.
        /// </summary>
        public List<TrustChainItem> GetActiveReserveItems(bool isAvailable)
        {
            List<TrustChainItem> activeReserveItems = new List<TrustChainItem>();
            foreach (var reserveItem in GetItemsByClassification(Classifications.Reserve))
            {
                var reserveModel = DeserializeData<ReserveEntryDataModel>(reserveItem.Data.Payload);
                // Reserves that are closed, not yet started or already expired are never returned.
                if (ClosedItemSignatures.Contains(reserveItem.SelfSignature)
                    || reserveModel.StartDate > DateTime.UtcNow 
                    || reserveModel.ExpirationDate < DateTime.UtcNow)
                {
                    if(reserveModel.ExpirationDate < DateTime.UtcNow)
                        AddNewEntry(GenerateNewTrustChainData(Close(reserveItem.SelfSignature)), Classifications.Close);
                }
                else if (isAvailable) 
                {
                    var openItem = GetDependentOpenItem(reserveItem);
                    if (OpenIsAvailable(openItem))
                        activeReserveItems.Add(reserveItem);
                }
                else
                {
                    activeReserveItems.Add(reserveItem);
                }
            }
            return activeReserveItems;
        }
        /// <summary>
        /// Only closure is checked; grant dates are not.
        /// </summary>
        public List<TrustChainItem> GetActiveGrantItems()
        {
            List<TrustChainItem> activeGrantItems = new List<TrustChainItem>();
            foreach (var grantItem in GetItemsByClassification(Classifications.Grant))
            {
                if (!ClosedItemSignatures.Contains(grantItem.SelfSignature))
                    activeGrantItems.Add(grantItem);
            }
            return activeGrantItems;
        }
        /// <summary>
        /// Reads every FeatureSet property through reflection and casts it to bool, so a property
        /// of any other type throws. The result is true only when at least one feature is requested
        /// and the license has every requested one. For example, requesting {A, B} on a license
        /// with only A gives false, and requesting nothing gives false.
        /// </summary>
        public bool HasRequiredFeatures(TrustChainItem openItem, FeatureSet featureSet)
        {
            bool foundMatch = false;
            if (openItem.Classification != Classifications.Open)
                return false;
            OpenEntryDataModel openModel = DeserializeData<OpenEntryDataModel>(openItem.Data.Payload);
            Type type = typeof(FeatureSet);
            foreach (var pi in type.GetProperties())
            {
                var value = (bool)pi.GetValue(featureSet);
                if (value)
                {                       
                    if ((bool)pi.GetValue(openModel.LicenseInfo.FeatureSet))
                        foundMatch = true;
                    else
                    {
                        foundMatch = false;
                        break;
                    }
                }
            }
            return foundMatch;
        }
        /// <summary>
        /// Signing happens in two steps. The caller's model is serialized and signed with this
        /// chain's key alone, with no previous signature. Then a copy carrying that signature
        /// becomes the entry's payload, which AddNewEntry signs again within the chain.
        /// ValidateSignatureExternal rebuilds the model with Signature set to null to check the
        /// first signature, so the caller should leave Signature null.
        /// </summary>
        public TrustChainItem Open(OpenEntryDataModel openModel) {

            // This changes the caller's model object.
            openModel.PreviousSignature = Last.SelfSignature;

            TrustChainData openData = GenerateNewTrustChainData(openModel);
            string sig = Sign(openData.Payload);
            OpenEntryDataModel openItem = new OpenEntryDataModel()
            {
                PreviousSignature = openModel.PreviousSignature,
                LicenseInfo = openModel.LicenseInfo,
                IsOverage = openModel.IsOverage,
                Signature = sig,
                Token = openModel.Token
            };
            TrustChainItem newItem = AddNewEntry(GenerateNewTrustChainData(openItem), Classifications.Open);
            AvailableOpenItems.Add(newItem.SelfSignature);
            return newItem;
        }
        /// <summary>
        /// No availability check is made. The reserve blocks its Open for ordinary callers until
        /// the reserve's own signature is closed.
        /// </summary>
        public TrustChainItem Reserve(ReserveEntryDataModel reserveModel)
        {
            reserveModel.PreviousSignature = Last.SelfSignature;
            TrustChainItem newItem = AddNewEntry(GenerateNewTrustChainData(reserveModel), Classifications.Reserve);
            ReservedOpenItemSignatures.Add(newItem.SelfSignature, reserveModel.OpenSignature);

            return newItem;
        }
        /// <summary>
        /// Grants every Open that is currently available with a separate Grant entry. grantModel is
        /// one object reused for each Open, so its clamped dates carry over: after the first Open,
        /// the window for later ones can only shrink.
        /// </summary>
        public List<TrustChainItem> Grant(GrantEntryDataModel grantModel, List<TrustChainItem> openItems, string token, bool accessReserves)
        {
            List<TrustChainItem> newItems = new List<TrustChainItem>();
            foreach (var openItem in openItems)
            {
                if (openItem.Classification == Classifications.Open && OpenIsAvailable(openItem, accessReserves))
                {
                    OpenEntryDataModel openData = DeserializeData<OpenEntryDataModel>(openItem.Data.Payload);
                    grantModel.OpenSignature = openItem.SelfSignature;
                    grantModel.OriginSignature = openData.Signature;
                    grantModel.PreviousSignature = Last.SelfSignature;
                    if(grantModel.ExpirationDate == null)
                    {
                        grantModel.ExpirationDate = openData.LicenseInfo.ExpirationDate;
                    }
                    else
                    {
                        // The expiry is clamped to the license expiry. For example, a requested 2
                        // years against a license ending in 1 year gives the license end date.
                        if (DateTime.Compare((DateTime)grantModel.ExpirationDate, openData.LicenseInfo.ExpirationDate) >= 0)
                            grantModel.ExpirationDate = openData.LicenseInfo.ExpirationDate;
                    }
                    if (grantModel.StartDate == null)
                    {
                        grantModel.StartDate = openData.LicenseInfo.IssueDate;
                    }
                    else
                    {
                        // The start is clamped to the license IssueDate when the requested start
                        // is earlier.
                        if (DateTime.Compare((DateTime)grantModel.StartDate, openData.LicenseInfo.IssueDate) < 0)
                            grantModel.StartDate = openData.LicenseInfo.IssueDate;
                    }
                    
                    
                    var newItem = AddNewEntry(GenerateNewTrustChainData(grantModel), Classifications.Grant);
                    newItems.Add(newItem);
                    // The Open stays blocked for this chain until this grant is closed, for
                    // example when the grant comes back through Receive or ProcessReturn.
                    GrantedOpenItemSignatures.Add(newItem.SelfSignature, grantModel.OpenSignature);
                }
            }
            return newItems;
        }

        /// <summary>
        /// Only Opens that came in through Receive can be released; any other Open throws. Each
        /// released Open gets a Release entry recording the grant, then a Close of the Open itself,
        /// which marks it closed in the tables.
        /// </summary>
        public List<TrustChainItem> Release(List<TrustChainItem> openItems)
        {
            List<TrustChainItem> newItems = new List<TrustChainItem>();
            foreach (var openItem in openItems)
            {                
                OpenEntryDataModel openData = DeserializeData<OpenEntryDataModel>(openItem.Data.Payload);

                if (!ReceivedOpens.ContainsKey(openItem.SelfSignature))
                    throw new Exception("Open Item originated from this tree.");
                var receivedOpen = ReceivedOpens[openItem.SelfSignature];
                var receiveItem = TryFindItemBySignature(receivedOpen.ReceiveSignature);
                var receiveModel = DeserializeData<ReceiveEntryDataModel>(receiveItem.Data.Payload);
                var grantItem = receiveModel.GrantItems.FirstOrDefault(item => item.SelfSignature == receivedOpen.GrantSignature);
                if(grantItem == null)
                    throw new Exception("This Open item was not received as a grant");
                var grantModel = DeserializeData<GrantEntryDataModel>(grantItem.Data.Payload);
                // If the grant no longer derives from this Open, the Open is skipped without any
                // entry or error.
                if (grantModel.OriginSignature == openData.Signature)
                {
                    ReleaseEntryDataModel releaseData = new ReleaseEntryDataModel();
                    releaseData.GrantItem = grantItem;
                    releaseData.OpenSignature = openItem.SelfSignature;
                    releaseData.PreviousSignature = Last.PreviousSignature;
                    var newItem = AddNewEntry(GenerateNewTrustChainData(releaseData), Classifications.Release);
                    ReleasedOpenItemSignatures.Add(newItem.SelfSignature, openItem.SelfSignature);
                    newItems.Add(newItem);
                    AddNewEntry(GenerateNewTrustChainData(Close(openItem.SelfSignature)), Classifications.Close);
                }
            }
            return newItems;
        }
        /// <summary>
        /// A machine key given to the constructor takes priority over the one TrustChainUtil
        /// computes.
        /// </summary>
        public bool CheckGrantMachineKey(TrustChainItem grantItem)
        {
            var grantModel = DeserializeData<GrantEntryDataModel>(grantItem.Data.Payload);
            return (_machineKey ?? TrustChainUtil.GetMachineKey()) == grantModel.MachineKey;
        }
        /// <summary>
        /// licenseData is Base64 of a serialized SendTrustChainItemModel. Every Open must verify
        /// against the supplied grants and the embedded key, and must not duplicate an unclosed
        /// local Open. A grant already in this chain with identical bytes is treated as coming back
        /// and gets closed. One with the same signature but different bytes must carry this
        /// device's machine key.
        /// </summary>
        public TrustChainItem Receive(string licenseData, string originServer)
        {
            var chainModel = DeserializeData<SendTrustChainItemModel>(Convert.FromBase64String(licenseData));
            foreach(TrustChainItem openItem in chainModel.OpenItems) {
                if (!VerifyOrigin(openItem, chainModel.GrantItems))
                    throw new Exception("These licenses were not granted by an authorized Modest Tree distributor.");  
                if (CheckIfOpenOwner(openItem))
                    throw new Exception("License originated from this chain.\nIf you wish to return this license, please Release the relevant grant.");
            }

            foreach (TrustChainItem grantItem in chainModel.GrantItems)
            {
                var currGrant = TryFindItemBySignature(grantItem.SelfSignature);
                if (currGrant != null) {
                    // A byte-for-byte match means this chain issued the grant itself, so closing
                    // it frees the local Open again.
                    if (currGrant.SelfSignature == grantItem.SelfSignature && currGrant.Data.Payload.SequenceEqual(grantItem.Data.Payload)) {
                        AddNewEntry(GenerateNewTrustChainData(Close(currGrant.SelfSignature)), Classifications.Close);
                        continue; 
                    }
                    var grantModel = DeserializeData<GrantEntryDataModel>(grantItem.Data.Payload);
                    if (string.IsNullOrEmpty(grantModel.MachineKey) || !CheckGrantMachineKey(grantItem)) {
                        throw new Exception("These licenses are not keyed for your device.");
                    }                  
                }         
            }

            ReceiveEntryDataModel receiveData = new ReceiveEntryDataModel();
            receiveData.OriginServer = originServer;
            receiveData.GrantItems = chainModel.GrantItems;
            receiveData.PreviousSignature = Last.SelfSignature;
            // The Receive entry is appended before the Opens. SetTrustChainProperties depends on
            // this order when it maps Opens to Receives after a reload.
            var receiveItem = AddNewEntry(GenerateNewTrustChainData(receiveData), Classifications.Receive);

            List<TrustChainItem> openItems = new List<TrustChainItem>();
            foreach(TrustChainItem openItem in chainModel.OpenItems) {
                // Each Open is signed again with this chain's key and linked to the current tail.
                // The payload bytes are kept, so the inner origin signature can still be checked.
                openItems.Add(AddNewEntry(openItem.Data, Classifications.Open));
            }
            FindOpensFromReceive(receiveItem, openItems);
            return receiveItem;
        }
        /// <summary>
        /// Compares inner origin signatures rather than self-signatures, because the same license
        /// gets a different self-signature in each chain that holds it.
        /// </summary>
        private bool CheckIfOpenOwner(TrustChainItem openItem)
        {
            var openModel = DeserializeData<OpenEntryDataModel>(openItem.Data.Payload);
            var openItems = GetItemsByClassification(Classifications.Open);
            foreach (var item in openItems)
            {
                if (!ClosedItemSignatures.Contains(item.SelfSignature) && DeserializeData<OpenEntryDataModel>(item.Data.Payload).Signature == openModel.Signature)
                    return true; 
            }
            return false;
        }
        /// <summary>
        /// Checks every local entry's chain signature with this instance's key and throws at the
        /// first failure. It then exports all entries, plus the origin server of the latest
        /// Receive, which must exist.
        /// </summary>
        public ApiLicenseReturn GetReturn()
        {
            TrustChainItem iter = Last;
            List<ApiChainItem> returnItems = new List<ApiChainItem>();

            ApiLicenseReturn licenseReturn = new ApiLicenseReturn();

            for(; iter != null; iter = iter.PreviousItem)
            {
                if (!ValidateSignatureInternal(iter.SelfSignature, iter.Data.Payload, iter.PreviousSignature))
                    throw new Exception("Invalid Trust Chain");
                returnItems.Add(new ApiChainItem()
                {
                    CreationDate = iter.CreationDate,
                    SelfSignature = iter.SelfSignature,
                    PrevSignature = iter.PreviousSignature,
                    Payload = iter.Data.Payload,
                    Classification = iter.Classification
                });
            }
            // The walk ran newest first. ProcessReturn needs oldest first, so that Init supplies
            // the public key before anything else is checked.
            returnItems.Reverse();
            licenseReturn.ChainData = Convert.ToBase64String(SerializeData(returnItems));
            licenseReturn.OriginId = GetReceiveOrigin();
            return licenseReturn;
        }

        /// <summary>
        /// The first item passes only when both sides are empty. After that, the previous signature
        /// must equal the prior item's self-signature exactly.
        /// </summary>
        public void MatchItemToPreviousSignature(ApiChainItem item, string previousSignature)
        {
            if (string.IsNullOrEmpty(previousSignature) && string.IsNullOrEmpty(item.PrevSignature))
                return;
            if (item.PrevSignature != previousSignature)
                throw new Exception("Invalid chain - Previous signature did not match previous item's self signature");
        }
        public void ValidateSignatureExternal(ApiChainItem item, string pubKey)
        {
            if(!ValidateSignatureExternal(item.SelfSignature, item.Payload, item.PrevSignature, pubKey))
                throw new Exception("Invalid chain - Item could not be validated with public key.");
        }
        /// <summary>
        /// Replays a chain exported by another server, oldest item first. The Init entry supplies
        /// the public key that every later item must verify against, including its link to the
        /// previous signature. Every grant named in a Receive must be one this chain issued, and
        /// those grants are closed here. Every Open must come from a grant in an earlier Receive.
        /// The rebuilt chain is then stored as the payload of one Return entry.
        /// </summary>
        public TrustChainItem ProcessReturn(List<ApiChainItem> externalChainItems)
        {
            List<TrustChainItem> grantedItems = GetItemsByClassification(Classifications.Grant);
            List<TrustChainItem> receivedGrants = new List<TrustChainItem>();
            string prevSig = null;
            string pubKey = null;
            TrustChainItem newParent = null;
            TrustChainItem prevNewParent = null;
            foreach (ApiChainItem externalItem in externalChainItems)
            {
                MatchItemToPreviousSignature(externalItem, prevSig);
                if(!string.IsNullOrEmpty(prevSig))
                    ValidateSignatureExternal(externalItem, pubKey);
                switch (externalItem.Classification)
                {
                    case Classifications.Init:
                        var initModel = DeserializeData<InitEntryDataModel>(externalItem.Payload);
                        pubKey = initModel.ServerPublicKey;
                        ValidateSignatureExternal(externalItem, pubKey);
                        break;                
                    case Classifications.Receive:
                        var receiveModel = DeserializeData<ReceiveEntryDataModel>(externalItem.Payload);
                        foreach (var grantItem in receiveModel.GrantItems)
                        {
                            var foundMatch = grantedItems.FirstOrDefault(g => g.SelfSignature == grantItem.SelfSignature);
                            if (foundMatch == null || foundMatch.SelfSignature != grantItem.SelfSignature)
                                throw new Exception("Invalid chain - Chain was granted items from another server.");
                            // Grants that are already closed get no second Close entry.
                            if (!ClosedItemSignatures.Contains(foundMatch.SelfSignature))
                                AddNewEntry(GenerateNewTrustChainData(Close(foundMatch.SelfSignature)), Classifications.Close);
                            receivedGrants.Add(foundMatch);
                        }
                        break;

                    case Classifications.Open:
                        var openModel = DeserializeData<OpenEntryDataModel>(externalItem.Payload);
                        bool foundMatch2 = false;
                        foreach(var grantItem in receivedGrants)
                        {
                            var grantFromReceive = DeserializeData<GrantEntryDataModel>(grantItem.Data.Payload);
                            // Only grants from Receive entries seen so far count, so a Receive
                            // must come before its Opens, as Receive() writes them.
                            if (grantFromReceive.OriginSignature == openModel.Signature)
                            {
                                foundMatch2 = true;
                                break;
                            }
                                
                        }
                        if (!foundMatch2)
                            throw new Exception("Invalid chain - An Open Item was found that did not originate from the chain's given grants");
                        break;

                    // Any classification not listed in the enum cases rejects the whole chain.
                    default:
                        throw new Exception("Unknown classification of item.");
                    case Classifications.Grant:
                    case Classifications.Return:
                    case Classifications.Close:
                    case Classifications.Reserve:
                    case Classifications.Release:
                        break;
                }
                var newChain = new TrustChainItem();
                newChain.CreationDate = externalItem.CreationDate;
                newChain.SelfSignature = externalItem.SelfSignature;
                newChain.PreviousSignature = externalItem.PrevSignature;
                newChain.Classification = externalItem.Classification;
                // Rebuilds the PreviousItem links so that the Return payload is a walkable chain
                // ending at newParent.
                newChain.PreviousItem = prevNewParent;
                newChain.Data = new TrustChainData();
                newChain.Data.Payload = externalItem.Payload;
                newParent = newChain;
                prevNewParent = newChain;
                prevSig = externalItem.SelfSignature;
            }
            var returnModel = new ReturnEntryDataModel();
            returnModel.TrustChain = newParent;
            returnModel.PreviousSignature = Last.SelfSignature;
            return AddNewEntry(GenerateNewTrustChainData(returnModel), Classifications.Return);
        }
        /// <summary>
        /// Throws when the target is not in this chain. The signature goes into
        /// ClosedItemSignatures before the entry is appended, so the tables reflect the closure
        /// immediately. Closing the same target again is not prevented.
        /// </summary>
        public TrustChainItem Close(string signature) {
            if (TryFindItemBySignature(signature) == null) {
                throw new Exception("Specified signature of entry could not be found.");
            }

            CloseEntryDataModel closeData = new CloseEntryDataModel();
            closeData.Signature = signature;
            closeData.PreviousSignature = Last.SelfSignature;
            ClosedItemSignatures.Add(closeData.Signature);
            return AddNewEntry(GenerateNewTrustChainData(closeData), Classifications.Close);
            
            
        }
        /// <summary>
        /// Deletes only the files directly inside the folder. Directory.Delete without recursion
        /// throws if subfolders remain.
        /// </summary>
        private void InitializeEventLogFolder()
        {
            if (Directory.Exists(_eventLogFolderPath))
            {
                DirectoryInfo di = new DirectoryInfo(_eventLogFolderPath);
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                Directory.Delete(_eventLogFolderPath);
            }
            Directory.CreateDirectory(_eventLogFolderPath);
        }
        /// <summary>
        /// Signs the SHA-1 hash with RSA PKCS#1 v1.5 and returns Base64. A null or empty prevSig
        /// both sign the payload alone, because appending an empty string adds no bytes.
        /// </summary>
        private string Sign(byte[] payload, string prevSig = null)
        {
            byte[] sigPayload;
            if (prevSig != null)
                sigPayload = AppendPrevSignatureToPayload(prevSig, payload);
            else
                sigPayload = payload;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(_privateKey);
            var sig = Convert.ToBase64String(rsa.SignData(sigPayload, new SHA1CryptoServiceProvider()));
            return sig;
        }
        /// <summary>
        /// Verifies with the given public key XML, appending prevSig when it is non-empty. If that
        /// fails, the payload is read as an OpenEntryDataModel, re-serialized with Signature set to
        /// null and checked again. This reproduces the bytes that Open() signed before it filled in
        /// the signature.
        /// </summary>
        private bool ValidateSignatureExternal(string sig, byte[] payload, string prevSig, string pubKey)
        {
            bool success = false;
            byte[] signature = Convert.FromBase64String(sig);
            byte[] sigPayload = payload;
            if (!string.IsNullOrEmpty(prevSig))
                sigPayload = AppendPrevSignatureToPayload(prevSig, payload);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                _rsaUtil.FromXmlString(rsa, pubKey);
                success = rsa.VerifyData(sigPayload, new SHA1CryptoServiceProvider(), signature);
                if(!success)
                {
                    var holderModel = DeserializeData<OpenEntryDataModel>(payload);
                    OpenEntryDataModel sigModel = new OpenEntryDataModel
                    {
                        PreviousSignature = holderModel.PreviousSignature,
                        IsOverage = holderModel.IsOverage,
                        LicenseInfo = holderModel.LicenseInfo,
                        Signature = null,
                        Token = holderModel.Token 
                    };
                    sigPayload = GenerateNewTrustChainData(sigModel).Payload;
                    success = rsa.VerifyData(sigPayload, new SHA1CryptoServiceProvider(), signature);
                }
            }
            return success;
        }
        /// <summary>
        /// Always appends prevSig, so prevSig must not be null: Encoding.GetBytes throws on null.
        /// An empty string leaves the payload unchanged.
        /// </summary>
        private bool ValidateSignatureInternal(string sig, byte[] payload, string prevSig)
        {
            bool success = false;
            byte[] signature = Convert.FromBase64String(sig);
            byte[] sigPayload = AppendPrevSignatureToPayload(prevSig, payload);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(_privateKey);
                success = rsa.VerifyData(sigPayload, new SHA1CryptoServiceProvider(), signature);
            }
            return success;
        }
        /// <summary>
        /// When a tail exists, the signature always covers the payload plus Last.SelfSignature;
        /// prevSig changes only the stored PreviousSignature field. On an empty chain the item is
        /// always classified Init, whatever was passed, and becomes First.
        /// </summary>
        private TrustChainItem AddNewEntry(TrustChainData data, Classifications classification, string prevSig="")
        {
            if (Last != null)
            {
                if (string.IsNullOrEmpty(prevSig))
                    prevSig = Last.SelfSignature;
                var sig = Sign(data.Payload, Last.SelfSignature);
                Last = new TrustChainItem
                {
                    CreationDate = DateTime.UtcNow,
                    PreviousSignature = prevSig,
                    SelfSignature = sig,
                    Data = data,
                    PreviousItem = Last,
                    Classification = classification
                };
            }
            else
            {
                var sig = Sign(data.Payload, prevSig);
                Last = new TrustChainItem
                {
                    CreationDate = DateTime.UtcNow,
                    PreviousSignature = prevSig,
                    SelfSignature = sig,
                    Data = data,
                    PreviousItem = Last,
                    Classification = Classifications.Init
                };
                First = Last;
            }
            return Last;
        }
        public void LogItem(TrustChainItem item)
        {
        }
        /// <summary>
        /// The result is the payload bytes followed by the ASCII bytes of the Base64 signature. For
        /// example, a 3-byte payload and a 4-character signature give 7 bytes.
        /// </summary>
        private byte[] AppendPrevSignatureToPayload(string prevSig, byte[] payload)
        {
            byte[] prevSigBytes = Encoding.ASCII.GetBytes(prevSig);
            byte[] sigPayLoad = new byte[payload.Length + prevSigBytes.Length];
            payload.CopyTo(sigPayLoad, 0);
            prevSigBytes.CopyTo(sigPayLoad, payload.Length);
            return sigPayLoad;
        }
        /// <summary>
        /// Moves Last back to the nearest Init item, so later items are no longer reached by any
        /// walk. The lookup tables are not cleared.
        /// </summary>
        public void ResetTrustChain()
        {
            while(Last.Classification != Classifications.Init)
            {
                Last = Last.PreviousItem;
            }
        }

    }
}
