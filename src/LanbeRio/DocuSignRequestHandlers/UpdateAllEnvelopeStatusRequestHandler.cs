using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;                          // For IOrganizationService, IPluginExecutionContext, Entity and EntityCollection.
using DocuSign.DSREST;
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk.Metadata;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    /// <summary>
    /// Refreshes the statuses of a record's incomplete signing requests from one status-changes
    /// query. For each completed one, it may attach the signed PDF as a note and post to the
    /// record's activity feed.
    /// </summary>
    public class UpdateAllEnvelopeStatusRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        public String GetJSONSerializedResponse (IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            // Step one - retrieve request params - for this request we just need the parent entity's logical name and id.
            String strEntityLogicalName = null;
            String strEntityId = null;
            // Both parameters are required. strEntityId must later parse as a Guid in the note and
            // post helpers, or those calls throw.
            if (!TryGetParam (requestParameters, "strEntityLogicalName", out strEntityLogicalName) || strEntityLogicalName.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Missing required entity logical name");
            if (!TryGetParam (requestParameters, "strEntityId", out strEntityId) || strEntityId.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Missing required entity id");
            // Step two - retrieve admin creds to use to retrieve envelope statuses
            DocuSignAccountConfigModel docusignAccountConfig = null;
            // Status queries use the stored login email and encrypted API password. A config
            // without either is treated as unusable.
            if (!service.AlreadyHasValidDocuSignConfigurationEntity (out docusignAccountConfig))
                throw new InvalidPluginExecutionException ("Failed to retrieve DocuSign account config entity - cannot update envelope status");
            String strAdminUserId = docusignAccountConfig.LoginEmail;
            if (strAdminUserId.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Failed to retrieve login email from DocuSign account config");
            String strAdminEncryptedApiPassword = docusignAccountConfig.DocuSignEncryptedAPIPassword;
            if (strAdminEncryptedApiPassword.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Failed to retrieve login password from DocuSign account config");
            // Step three - Retrieve all docusign_statuses relative to the parent entity
            List<DocuSignStatusModel> docusignTransactionEntities = service.GetIncompleteTransactionEntitiesFor (strEntityLogicalName, strEntityId);
            // With no incomplete transactions there is nothing to query, so the default response
            // is returned without contacting DocuSign.
            if (docusignTransactionEntities.IsNullOrEmpty ())
                return _defaultReturnJSON;
            // Step four - Extract all the envelope ids, and last status check times - find the minimum status check time - also, build a map envelope id to transaction entity based on what we got from docusignTransactionEntities (date time string that came back from DocuSign's response will be encoded as last status check time for that envelope id)
            DateTime dtmMinimumLastStatusCheck = DateTime.UtcNow.AddDays (3);
            List<String> envelopeIdList = new List<String> ();
            Dictionary<String, DocuSignStatusModel> envelopeIdToTransaction_Map = new Dictionary<String, DocuSignStatusModel> ();
            foreach (DocuSignStatusModel transactionModel in docusignTransactionEntities)
            {
                String datetime = transactionModel.TimestampOfLastStatusCheck;
                if (datetime.IsNullOrEmpty ())
                    continue; // Transaction was mal-formed...
                String envelopeId = transactionModel.EnvelopeId;
                if (envelopeId.IsNullOrEmpty ())
                    continue;
                DateTime dt;
                if (!DateTime.TryParse (datetime, out dt))
                    continue;
                // Ids are lowercased here and again in step ten. This lets the response match the
                // map regardless of case.
                envelopeId = envelopeId.ToLower ();
                envelopeIdList.Add (envelopeId);
                // If two transactions share an envelope id, the later one wins the map entry,
                // while the id appears twice in the list.
                envelopeIdToTransaction_Map [envelopeId] = transactionModel;
                if (dt < dtmMinimumLastStatusCheck)
                    dtmMinimumLastStatusCheck = dt;
            }
            // Example: the earliest check at 10:00 on the 5th yields a query from 10:00 on the
            // 4th. The wider window can return older changes, and each returned envelope is looked
            // up in the map.
            dtmMinimumLastStatusCheck = dtmMinimumLastStatusCheck.AddDays (-1); // We want initial query to be overly broad to make sure we don't miss any envelope status changes - subsequent sorting of returned envelopes will filter out the unwanted ones
            // Step six - make the request from DocuSign
            DS ds = new DS (docusignAccountConfig);
            EnvelopeStatusResponse response = ds.GetStatusChanges (strAdminUserId, strAdminEncryptedApiPassword, envelopeIdList, dtmMinimumLastStatusCheck);
            if (response == null)
                throw new InvalidPluginExecutionException ("Failed to retrieve an envelope status response while attempting to update envelope status");
            // No changes means no transaction is touched, not even its last-check time.
            if (response.envelopes.IsNullOrEmpty ())
                return _defaultReturnJSON;
            // Step seven - get max bounds for how large of files we can sent as annotations that go into 'notes' of the parent entity
            int iMaximumFileSize = service.GetOrganizationsMaxUploadFileSize (context.OrganizationId);
            // Step eight - get one to many relationship metadata info for our parent entity
            OneToManyRelationshipMetadata[] relationships = service.GetOneToManyRelationshipDataFor (strEntityLogicalName);
            // Step nine - see if there is a relationship that handles notes and a specific relationship that creates system posts on the activity feed
            bool bParentEntityAllowsNotes = AtLeastOneRelationshipIsReferencedBy (relationships, "annotation");
            // Posts need both a post regarding relationship on the entity and feed posts enabled
            // for it. Notes need only an annotation relationship.
            bool bParentEntityAllowsActivityFeedPosts = AtLeastOneRelationshipIsReferencedBy (relationships, "postregarding"); // see if there are any post regarding relationships available to make posts on the activity feed.
            bool bShouldCheckActivityFeedPosts = service.ActivityFeedPostsAreEnabledFor (strEntityLogicalName); // see if activity posts are allowed explicitly
            // Step Ten - iterate through results and update each relevant transaction entity
            foreach (EnvelopeStatusChange statusChange in response.envelopes)
            {
                // A change missing its id, status or time is skipped, and that transaction is left
                // unchanged.
                if (statusChange.envelopeId.IsNullOrEmpty () || statusChange.status.IsNullOrEmpty () || statusChange.statusChangedDateTime.IsNullOrEmpty ())
                    continue;
                String envelopeId = statusChange.envelopeId.ToLower ();
                String transactionStatus = statusChange.status.ToLower ();
                String statusChangedDateTime = statusChange.statusChangedDateTime;
                // Envelopes that were not in the request list are ignored.
                if (!envelopeIdToTransaction_Map.ContainsKey (envelopeId)) // sanity check - this should never happen...
                    continue;
                DocuSignStatusModel transaction = envelopeIdToTransaction_Map [envelopeId];
                // Update the transaction model now with current status and time of status check, so we only have to update the model when its logically sound (envelope with id wasn't malformed, and status check time was as well)
                bool bSignatureAction = transaction.IsSigningAction ();
                String strCurTransactionStatus = transaction.EnvelopeStatus;
                // Transactions with no stored status are skipped entirely. They get no update,
                // note or post even when DocuSign reports a change.
                if (!strCurTransactionStatus.IsNullOrEmpty ())
                {
                    strCurTransactionStatus = strCurTransactionStatus.ToLower ();
                    // The status is compared and stored in lowercase form.
                    if (strCurTransactionStatus != transactionStatus)
                        transaction.EnvelopeStatus = transactionStatus; // avoid triggering unnecessary updates that might invalidate docusign_status entities
                    DateTime lastStatusCheckTime;
                    // If DocuSign's time does not parse, the current UTC time is used and stored
                    // as a long date string. The next run's TryParse can then still read it.
                    if (!DateTime.TryParse (statusChangedDateTime, out lastStatusCheckTime)) // These two conversions will be used to update the transaction, and help us sort what should actually go into 'notes' and the activity feed
                    {
                        lastStatusCheckTime = DateTime.UtcNow;
                        statusChangedDateTime = lastStatusCheckTime.ToLongDateString ();
                    }
                    transaction.TimestampOfLastStatusCheck = statusChangedDateTime;
                    transaction.DateOfLastStatusCheck = lastStatusCheckTime;
                    // These final three steps are what every other request handler does, just inline in the appropriate functions here
                    // 1. update the transaction
                    service.Update (transaction.UnderlyingEntity);
                    // 2. See if transaction is a completed transaction, and if so, should be 'notes' section be made, and should the activity feed be updated?
                    if (transaction.IsACompleteTransaction ())
                    {
                        // Step A - Add any documents to the 'notes' category of the parent entity that the result of having successfully signed '{subject}'
                        if (bParentEntityAllowsNotes)
                            AddCompletedDocumentsToNotesSection (service, docusignAccountConfig, transaction, strAdminUserId, strAdminEncryptedApiPassword, strEntityLogicalName, strEntityId, iMaximumFileSize);
                        // Step B - Add any posts to the activity feed
                        if (bParentEntityAllowsActivityFeedPosts && bShouldCheckActivityFeedPosts) { // User has sufficient privileges to make posts on any parent entity's activity feed
                            // The message depends on whether the transaction is a signing action
                            // or a send, decided before the status was changed.
                            MakeAPostOnTheActivityFeed (service, transaction, strEntityLogicalName, strEntityId, bSignatureAction);
                        }
                    }
                }
            }
            return _defaultReturnJSON;
        }

        /// <summary>
        /// Fetches the envelope's documents and stores the first one that yields PDF bytes as a
        /// single note on the parent. Parameter errors throw, and an empty asset response returns
        /// quietly.
        /// </summary>
        protected void AddCompletedDocumentsToNotesSection (IOrganizationService service,
            DocuSignAccountConfigModel docusignAccountConfig,
            DocuSignStatusModel transaction,
            String strAdminUserId,
            String strAdminEncryptedApiPassword,
            String strParentEntityLogicalName,
            String strParentEntityId,
            int iMaxFileSizeAllowedForUpload)
        {
            // Step one - Validate params
            if (service == null)
                throw new InvalidPluginExecutionException ("Cannot add documents to notes section without an organization service");
            if (transaction == null)
                throw new InvalidPluginExecutionException ("Cannot add documents to notes section without a docusign_status entit");
            if (strAdminUserId.IsNullOrEmpty () || strAdminEncryptedApiPassword.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Cannot add documents to notes section without admin creds");
            String envelopeId = transaction.EnvelopeId;
            if (envelopeId.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Cannot add completed documents to notes section without a transaction entity that has an envelope id");
            // Step two - get the documents that were a part of the envelope
            DS ds = new DS (docusignAccountConfig);
            // The documents list is used only to pick a file name and decide whether to proceed.
            // The bytes come from the whole-envelope PDF below.
            AssetResponse response = ds.GetEnvelopeAssets (strAdminUserId, strAdminEncryptedApiPassword, envelopeId);
            if (response == null || response.envelopeDocuments.IsNullOrEmpty ())
                return;
            // Step three - retrieve the pdf files and add them as annotations with the documentbody field populated - split the documents based on size - if a given document is too large, then add a generic note instructions people to get signed doc from DocuSign
            foreach (EnvelopeDocument doc in response.envelopeDocuments)
            {
                if (doc.name.IsNullOrEmpty ())
                    continue;
                // The "certificate" document is skipped and never named in the note.
                if (doc.documentId != null && doc.documentId == "certificate") // skip past stock DocuSign certificate...no need to include that one too...
                    continue;
                String strOriginalFileName = doc.name;
                strOriginalFileName.ToLower ();
                String strFileName = BuildSignedFileName (docusignAccountConfig, strOriginalFileName);
                // The same envelope PDF is requested for each document until one returns bytes.
                byte[] pdfBytes = ds.GetEnvelopePDF (strAdminUserId, strAdminEncryptedApiPassword, envelopeId);
                if (pdfBytes != null && pdfBytes.Length > 0)
                {
                    Entity entity = new Entity ("annotation");
                    // Example: with a 5,242,880 byte limit, a 6,000,000 byte PDF becomes a
                    // text-only note naming the original file instead of an attachment.
                    if (iMaxFileSizeAllowedForUpload < pdfBytes.Length) // Can't upload the file, instead add a note that explains the file was too large
                    {
                        entity.Attributes.Add ("isdocument", false);
                        entity.Attributes.Add ("notetext", "The signed document " + strOriginalFileName + " is too large to attach to the 'notes' section.  Please go to DocuSign.net to see the final signed document.");
                    }
                    else // Can attach file
                    {
                        entity.Attributes.Add ("filename", strFileName);
                        entity.Attributes.Add ("documentbody", Convert.ToBase64String (pdfBytes));
                        entity.Attributes.Add ("mimetype", "application/pdf");
                        entity.Attributes.Add ("isdocument", true);
                        entity.Attributes.Add ("notetext", "This is the signed document returned by DocuSign.");
                    }
                    // new Guid throws FormatException if the parent id is not a Guid.
                    entity.Attributes ["objectid"] = new EntityReference (strParentEntityLogicalName, new Guid (strParentEntityId));
                    service.Create (entity);
                    // At most one note is created per envelope per call. A rerun after completion
                    // can add another.
                    break; // only need to add the signed agreement to the 'notes' section once...
                }
            }
        }

        /// <summary>
        /// Posts a fixed completion message to the parent record's feed. The wording depends on
        /// bSigning, and the message falls back to the name, then "Unknown Transaction", when the
        /// subject is empty.
        /// </summary>
        protected void MakeAPostOnTheActivityFeed (IOrganizationService service, DocuSignStatusModel transaction, String strParentEntityLogicalName, String strParentEntityId, bool bSigning)
        {
            // Step one - Validate parameters
            if (service == null)
                throw new InvalidPluginExecutionException ("Cannot post to activity feed without an organization service");
            if (transaction == null)
                throw new InvalidPluginExecutionException ("Cannot post to activity feed without a docusign transaction entity");
            if (strParentEntityLogicalName.IsNullOrEmpty () || strParentEntityId.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Cannot post to activity feed without a parent entity logical name and id");
            // Step two - build the post itself
            String strTransactionName = transaction.Name;
            if (strTransactionName.IsNullOrEmpty ())
                strTransactionName = "Unknown Transaction";
            String strTransactionEmailSubject = transaction.DocuSignEmailSubject;
            if (strTransactionEmailSubject.IsNullOrEmpty ())
                strTransactionEmailSubject = strTransactionName;
            String strPost = bSigning ? "You have successfully DocuSigned '" + strTransactionEmailSubject + "'." : "All parties have successfully signed '" + strTransactionEmailSubject + "'.";
            // The option set value 1 is passed as the post's source; the post is not addressed to
            // a user.
            service.MakeAnActivityFeedPost (new EntityReference (strParentEntityLogicalName, new Guid (strParentEntityId)), strPost, new OptionSetValue () { Value = 1 }); // no specific user to address this post to
        }

        /// <summary>
        /// Example: "Lease.v2.docx" is cut at its first dot to "Lease". It is then formatted by the
        /// configured signed-name format and always ends in ".pdf". Returns null for an empty name.
        /// </summary>
        protected String BuildSignedFileName (DocuSignAccountConfigModel docusignAccountConfig, String strOriginalFileName)
        {
            if (strOriginalFileName.IsNullOrEmpty ())
                return null;
            int iExtensionIndex = strOriginalFileName.IndexOf ('.');
            String strFileNameWithoutExtension = iExtensionIndex != -1 ? strOriginalFileName.Substring (0, iExtensionIndex) : strOriginalFileName;
            return SignedNameFormatManager.Format (docusignAccountConfig.SignedNameFormat, strFileNameWithoutExtension) + ".pdf";
        }

        /// <summary>
        /// Returns false for a null or empty list or name. Otherwise it stops at the first
        /// relationship that IsReferencedBy reports for the given entity.
        /// </summary>
        protected bool AtLeastOneRelationshipIsReferencedBy (OneToManyRelationshipMetadata [] relationships, String strReferencingEntity)
        {
            if (relationships.IsNullOrEmpty () || strReferencingEntity.IsNullOrEmpty ())
                return false;
            foreach (OneToManyRelationshipMetadata relationshipMetadata in relationships)
                if (relationshipMetadata.IsReferencedBy (strReferencingEntity))
                    return true;
            return false;
        }
    }
}
