/*
 * Wraps an Xrm SDK Entity whose logical name is docusign_status and exposes its attributes as
 * typed properties, so callers work with the record through this model instead of raw attribute
 * keys. The public constructor checks the entity's logical name and keeps the reference. Every
 * property then reads through GetAttributeValue and writes into that same entity's Attributes
 * collection, so changes show up on UnderlyingEntity. The predicate methods combine these
 * properties with the static constants to classify the envelope status and the transaction action.
 */
using DocuSign;
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DocuSign.EntityModels
{
    [Serializable]
    public class DocuSignStatusModel
    {
        /// <summary>
        /// The public constructor accepts an entity only when its LogicalName equals this exactly;
        /// the comparison is case-sensitive, so "DocuSign_Status" is rejected.
        /// </summary>
        public static readonly string LOGICAL_NAME = "docusign_status";
        public static readonly string SCHEMA_NAME = "docusign_status";


        /// <summary>
        /// IsSigningAction compares TransactionActionOSV.Value with this number, so the option set
        /// value stored on a record must equal it exactly for that check to succeed.
        /// </summary>
        public static readonly int TRANSACTION_ACTION_SIGNING = 506100001;
        /// <summary>
        /// IsGetSignatureAction checks this value; the two action constants must stay distinct, or
        /// both predicates would return true for the same record.
        /// </summary>
        public static readonly int TRANSACTION_ACTION_GET_SIGNATURE = 506100002;

        /// <summary>
        /// IsACompleteTransaction lowercases the status before calling Contains, so every entry
        /// here must be lowercase; an entry such as "Completed" would never match. The list is
        /// static and its contents can change, so adding an entry changes the result for every
        /// instance.
        /// </summary>
        public static readonly List<string> LIST_OF_COMPLETED_ENVELOPE_STATUSES = new List<string>
        {
            "completed"
        };



        /// <summary>
        /// Set once by the public constructor and left null only by the private one; with no
        /// entity, getters return defaults and setters do nothing.
        /// </summary>
        protected Entity _underlyingEntity;

        /// <summary>
        /// The setter writes both Entity.Id and the docusign_statusid attribute, so the entity key
        /// and the key attribute in Attributes stay equal.
        /// </summary>
        public Guid Id
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return Guid.Empty;
                }
                return _underlyingEntity.Id;
            }
            set
            {
                if (_underlyingEntity != null)
                {
                    _underlyingEntity.Id = value;
                    // The key attribute is written only when an attribute collection exists;
                    // Entity.Id is updated in either case.
                    if (_underlyingEntity.Attributes != null)
                    {
                        _underlyingEntity.Attributes["docusign_statusid"] = value;
                    }
                }

            }
        }



        /// <summary>
        /// The string getters in this class return null when the attribute is absent, because
        /// GetAttributeValue yields default(T) for missing keys. Setters store null as a value
        /// instead of removing the key.
        /// </summary>
        public string Name
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_name");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_name"] = value;
                }
            }
        }

        public string DocuSignUserId
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_docusignuserid");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_docusignuserid"] = value;
                }
            }
        }

        public string DocuSignEmailBody
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_emailbody");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_emailbody"] = value;
                }
            }
        }

        public string DocuSignEmailSubject
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_emailsubject");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_emailsubject"] = value;
                }
            }
        }

        /// <summary>
        /// GetRuntimeParentEntityReference builds the name of its lookup attribute from this value,
        /// so it must hold the parent record's logical name.
        /// </summary>
        public string ParentEntityLogicalName
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_entitytype");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_entitytype"] = value;
                }
            }
        }

        public string EnvelopeId
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_envelopeid");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_envelopeid"] = value;
                }
            }
        }

        public string EnvelopeStatus
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_envelopestatus");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_envelopestatus"] = value;
                }
            }
        }

        public string EnvelopeViewUrl
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_envelopeviewurl");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_envelopeviewurl"] = value;
                }
            }
        }

        public string EnvelopeTemplates
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_envelopetemplates");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_envelopetemplates"] = value;
                }
            }
        }

        /// <summary>
        /// Returns the raw stored string; nothing here splits it into ids or file names.
        /// </summary>
        public string AttachmentsEntityIdsAndFileName
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_attachments");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_attachments"] = value;
                }
            }
        }

        public string EntityId
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_entityid");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_entityid"] = value;
                }
            }
        }

        /// <summary>
        /// Unlike the string properties, this never returns null. With no entity it returns new
        /// DateTime(), and a missing attribute yields default(DateTime) from GetAttributeValue, so
        /// both cases read as DateTime.MinValue and cannot be told apart from a check at that
        /// instant.
        /// </summary>
        public DateTime DateOfLastStatusCheck
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return new DateTime();
                }
                return _underlyingEntity.GetAttributeValue<DateTime>("docusign_laststatuscheck");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_laststatuscheck"] = value;
                }
            }
        }

        /// <summary>
        /// Stored as a separate string attribute beside DateOfLastStatusCheck; the two setters
        /// write independently, so nothing here keeps them consistent.
        /// </summary>
        public string TimestampOfLastStatusCheck
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_laststatuschecktimestamp");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_laststatuschecktimestamp"] = value;
                }
            }
        }

        public string ReturnUrlBase
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_returnurlbase");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_returnurlbase"] = value;
                }
            }
        }

        /// <summary>
        /// Holds the raw option set; IsSigningAction and IsGetSignatureAction compare its Value
        /// with the TRANSACTION_ACTION constants.
        /// </summary>
        public OptionSetValue TransactionActionOSV
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<OptionSetValue>("docusign_transactionaction");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_transactionaction"] = value;
                }
            }
        }

        public EntityReference DocuSignAccountConfigRef
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<EntityReference>("docusign_docusignaccountdigitaltransactiid");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_docusignaccountdigitaltransactiid"] = value;
                }
            }
        }

        /// <summary>
        /// Finds the parent record's lookup by naming convention: for a ParentEntityLogicalName of
        /// "account" it reads the attribute "docusign_parent_accountid". It returns null when that
        /// attribute is absent, and it throws InvalidPluginExecutionException when the parent name
        /// or the entity is missing.
        /// </summary>
        public EntityReference GetRuntimeParentEntityReference()
        {
            // Without this check an empty name would produce the key "docusign_parent_id".
            if (ParentEntityLogicalName.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException(
                    "Cannot retrieve runtime parent entity reference for a docusign transaction model without a parent entity logical name");
            }
            if (_underlyingEntity == null)
            {
                throw new InvalidPluginExecutionException(
                    "Cannot retrieve runtime parent entity reference for a docusign transaction model that doesn't have an underlying entity");
            }

            // The name is used exactly as stored, with no change of case; for example, "Account"
            // gives "docusign_parent_Accountid".
            return _underlyingEntity.GetAttributeValue<EntityReference>("docusign_parent_" + ParentEntityLogicalName + "id");
        }

        /// <summary>
        /// Tests membership without regard to case: "Completed" lowercases to "completed" and
        /// returns true, while "sent" or a null status returns false. The null check must come
        /// first, because ToLower on null would throw.
        /// </summary>
        public bool IsACompleteTransaction()
        {
            return EnvelopeStatus != null && LIST_OF_COMPLETED_ENVELOPE_STATUSES.Contains(EnvelopeStatus.ToLower());
        }

        public bool IsSigningAction()
        {
            // A null option set short-circuits to false. With a Value of 506100001, this returns
            // true and IsGetSignatureAction returns false.
            return TransactionActionOSV != null && TransactionActionOSV.Value == TRANSACTION_ACTION_SIGNING;
        }

        public bool IsGetSignatureAction()
        {
            return TransactionActionOSV != null && TransactionActionOSV.Value == TRANSACTION_ACTION_GET_SIGNATURE;
        }

        /// <summary>
        /// Returns the same Entity instance that the property setters edit, so their writes are
        /// already visible on it without any copy step.
        /// </summary>
        public Entity UnderlyingEntity
        {
            get
            {
                return _underlyingEntity;
            }
        }

        /// <summary>
        /// Leaves _underlyingEntity null; because this constructor is private, outside code must go
        /// through the validating constructor.
        /// </summary>
        private DocuSignStatusModel()
        {

        }

        /// <summary>
        /// Rejects a null entity or one whose LogicalName differs from LOGICAL_NAME, so every
        /// instance made here wraps a docusign_status record. For example, Entity("account") throws
        /// InvalidPluginExecutionException.
        /// </summary>
        public DocuSignStatusModel(Entity backingEntity)
        {
            if (backingEntity == null || backingEntity.LogicalName != LOGICAL_NAME)
            {
                throw new InvalidPluginExecutionException("Cannot instantiate docusign entity models without an entity with logical name " + LOGICAL_NAME);
            }
            // The reference is stored, not copied, so later changes to backingEntity's attributes
            // are seen by this model's getters, and the reverse also holds.
            _underlyingEntity = backingEntity;

        }
    }
}
