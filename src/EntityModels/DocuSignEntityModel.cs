/*
 * Wraps a CRM Entity with logical name docusign_entity, which holds an entity name, email
 * overrides, a configuration lookup and two feature flags. Its properties read and write the
 * entity's attribute collection directly. The constructor binds each instance to one such record.
 * Getters return defaults when an attribute or the entity is missing, and setters change the
 * wrapped entity in place. ToJson serializes a subset of the properties, and four predicates
 * combine the signing and get-signatures flags.
 */
extern alias SDKProxyAlias;

using Microsoft.Xrm.Sdk;
using DocuSign.DSREST;
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Runtime.Serialization.Json;
using SDKProxyAlias::Microsoft.Crm.Sdk;

namespace DocuSign.EntityModels
{
		/// <summary>
		/// the .net class that shares the common format as DocuSignEntityModel.js - if either side changes, the other must too
		/// </summary>
		[Serializable]
		public class DocuSignEntityModel
		{
				/// <summary>
				/// Checked by the constructor, so an Entity with any other LogicalName is rejected.
				/// </summary>
				public static readonly string LOGICAL_NAME = "docusign_entity";

				public static readonly string SCHEMA_NAME = "docusign_Entity";

				/// <summary>
				/// The setter keeps Entity.Id and the docusign_entityid attribute equal. With no
				/// entity, the getter gives Guid.Empty.
				/// </summary>
				public Guid Id
				{
						get
						{
								return (_underlyingEntity == null) ? new Guid() : _underlyingEntity.Id;
						}
						set
						{
								if (_underlyingEntity != null)
								{
										_underlyingEntity.Id = value;
										if (_underlyingEntity.Attributes != null)
												_underlyingEntity.Attributes["docusign_entityid"] = value;
								}
						}
				}

				public string Name
				{
						get
						{
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_name");
						}
						set
						{
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_name"] = value;
						}
				}
				/// <summary>
				/// Reads docusign_emailbody, the same attribute name the account configuration
				/// model uses for its email body, but on this entity.
				/// </summary>
				public string EmailBodyOverride
				{
						get
						{
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_emailbody");
						}
						set
						{
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_emailbody"] = value;
						}
				}
				public string EmailSubjectOverride
				{
						get
						{
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_emailsubject");
						}
						set
						{
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_emailsubject"] = value;
						}
				}

				public string EntityDisplayName
				{
						get
						{
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_entitydisplayname");
						}
						set
						{
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_entitydisplayname"] = value;
						}
				}

				public string EntityLogicalName
				{
						get
						{
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_entitylogicalname");
						}
						set
						{
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_entitylogicalname"] = value;
						}
				}
				/// <summary>
				/// Stored as a real boolean attribute, unlike the string flags of the account
				/// configuration. A missing attribute reads as false through
				/// GetAttributeValue&lt;bool&gt;.
				/// </summary>
				public bool SigningEnabled
				{
						get
						{
								return (_underlyingEntity == null) ? false : _underlyingEntity.GetAttributeValue<bool>("docusign_signingenabled");
						}
						set
						{
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_signingenabled"] = value;
						}
				}


				public bool GetSignaturesEnabled
				{
						get
						{
								return (_underlyingEntity == null) ? false : _underlyingEntity.GetAttributeValue<bool>("docusign_getsignaturesenabled");
						}
						set
						{
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_getsignaturesenabled"] = value;
						}
				}



				/// <summary>
				/// A lookup held in docusign_configurationentitiesid; it reads as null when unset
				/// or when there is no entity.
				/// </summary>
				public EntityReference DocuSignAccountConfigRef
				{
						get
						{
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<EntityReference>("docusign_configurationentitiesid");
						}
						set
						{
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_configurationentitiesid"] = value;
						}
				}

				public Entity UnderlyingEntity
				{
						get
						{
								return _underlyingEntity;
						}
				}

				protected Entity _underlyingEntity;

				private DocuSignEntityModel()
				{
						//suppress default constructor - logical name must always be supplied with the constructor
				}

				/// <summary>
				/// A null entity, or one with a different logical name, throws
				/// InvalidPluginExecutionException, so each instance wraps a docusign_entity
				/// record.
				/// </summary>
				public DocuSignEntityModel(Entity backingEntity)
				{
						if (backingEntity == null || backingEntity.LogicalName != LOGICAL_NAME)
								throw new InvalidPluginExecutionException("Cannot instantiate docusign entity models without an entity with logical name " + LOGICAL_NAME);
						_underlyingEntity = backingEntity;
				}

				/// <summary>
				/// Sends only the id, name, display name, logical name and both flags. The email
				/// overrides and the configuration reference are left out of the JSON.
				/// </summary>
				public string ToJson()
				{
						DocuSignEntityForJson entityForJson = new DocuSignEntityForJson()
						{
								docusign_EntityId = this.Id,
								docusign_name = this.Name,
								docusign_entitydisplayname = this.EntityDisplayName,
								docusign_EntityLogicalName = this.EntityLogicalName,
								docusign_signingenabled = this.SigningEnabled,
								docusign_getsignaturesenabled = this.GetSignaturesEnabled,
								
						};
						DataContractJsonSerializer entitySerializer = new DataContractJsonSerializer(typeof(DocuSign.DSREST.DocuSignEntityForJson));
						string jsonDataString = null;
						using (MemoryStream ms = new MemoryStream())
						{
								entitySerializer.WriteObject(ms, entityForJson);
								// DataContractJsonSerializer writes UTF-8 by default, so decoding
								// the buffer with Encoding.UTF8 gives the JSON text.
								jsonDataString = Encoding.UTF8.GetString(ms.ToArray());
						}
						return jsonDataString;
				}

				/// <summary>
				/// Example: with signing on and get-signatures off, this returns false and
				/// AllDocuSignFeaturesAreDisabled also returns false, while both AtLeastOne checks
				/// return true. AtLeastOneDocuSignFeatureIsDisabled is the negation of this method,
				/// and AtLeastOneDocuSignFeatureIsEnabled is the negation of
				/// AllDocuSignFeaturesAreDisabled.
				/// </summary>
				public bool AllDocuSignFeaturesAreEnabled() {
						return (this.SigningEnabled && this.GetSignaturesEnabled);
				}

				public bool AllDocuSignFeaturesAreDisabled() {
						return (!this.SigningEnabled && !this.GetSignaturesEnabled);
				}

				public bool AtLeastOneDocuSignFeatureIsEnabled() {
						return (this.SigningEnabled || this.GetSignaturesEnabled);
				}

				public bool AtLeastOneDocuSignFeatureIsDisabled() {
						return (!this.SigningEnabled || !this.GetSignaturesEnabled);
				}

		}
}
