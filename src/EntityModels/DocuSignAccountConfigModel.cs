/*
 * Wraps a CRM Entity with logical name docusign_accountconfiguration and exposes its attributes as
 * typed properties. The properties read and write straight through to the entity's attribute
 * collection, with no copies kept. The constructor ties each instance to one such record. After
 * that, getters read the live attribute values and setters overwrite them in place. The two flags
 * and the threshold are held in the entity as strings and converted on every access. IsValid
 * checks the values needed for sending, ResetToNewEnvironmentState blanks the login and connection
 * data, and ToJson copies the properties into a data-contract object and serializes it.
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
using Microsoft.Xrm.Sdk.Discovery;

namespace DocuSign.EntityModels {
		/// <summary>
		/// the .net class that shares the common format as DocuSignAccountConfigModel.js - if either side changes, the other must too
		/// </summary>
		[Serializable]
		public class DocuSignAccountConfigModel {

				/// <summary>
				/// Checked by the constructor, so an Entity with any other LogicalName is rejected.
				/// </summary>
				public static readonly string LOGICAL_NAME = "docusign_accountconfiguration";

				public static readonly string SCHEMA_NAME = "docusign_accountconfiguration";

				public static readonly double DEFAULT_ENVELOPE_WARNING_THRESHOLD_PERCENTAGE = 25;

				/// <summary>
				/// The option set values of docusign_environmentlist.
				/// </summary>
				public enum docuSignEnvironments {
						/// <summary>
						/// These values match the option set held in docusign_environmentlist.
						/// Compare them with DocuSignEnvironmentOSV.Value after casting to int, for
						/// example 506100001 for Demo.
						/// </summary>
						Production = 506100000,
						Demo = 506100001,
						EU = 506100002
				}

				public static string DEFAULT_ORG_NAME = " DocuSign Configuration";
				public static string DEFAULT_EMAIL_SUBJECT = "Please Review and sign your document";
				public static string DEFAULT_EMAIL_MESSAGE = "Someone has sent you a new DocuSign document to view and sign. Please click on the 'View Documents' link below to begin signing.  Thank you.";

				/// <summary>
				/// Stored as the enum member's name in a string attribute. A missing attribute
				/// reads as Signed. Any text that Enum.TryParse rejects throws instead of falling
				/// back, and this overload is case-sensitive, so a name in the wrong case also
				/// throws. ToJson reads this property, so it throws in the same cases.
				/// </summary>
				public SignedNameFormatEnum SignedNameFormat {
						get {
								string underlyingValue = (_underlyingEntity != null) ? _underlyingEntity.GetAttributeValue<string>("docusign_signednameformat") : null;
								SignedNameFormatEnum val = SignedNameFormatEnum.Signed;
								if (underlyingValue != null && !Enum.TryParse(underlyingValue, out val))
										throw new Exception("Invalid docusign_signednameformat value in docusign_accountconfiguration entity");
								return val;
						}
						set {
								// Enum.GetName yields null for a number with no named member, so
								// such a value is written as null and later reads back as Signed.
								var stringValue = (Enum.GetName(typeof(SignedNameFormatEnum), value));
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_signednameformat"] = stringValue;
						}
				}

				/// <summary>
				/// The setter keeps Entity.Id and the docusign_accountconfigurationid attribute
				/// equal, so the record key and the attribute never drift apart. With no entity,
				/// the getter returns Guid.Empty.
				/// </summary>
				public Guid Id {
						get {
								return (_underlyingEntity == null) ? new Guid() : _underlyingEntity.Id;
						}
						set {
								if (_underlyingEntity != null) {
										_underlyingEntity.Id = value;
										if (_underlyingEntity.Attributes != null)
												_underlyingEntity.Attributes["docusign_accountconfigurationid"] = value;
								}
						}
				}

				public string Name {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_name");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_name"] = value;
						}
				}


				public string LoginFirstName {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_loginfirstname");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_loginfirstname"] = value;
						}
				}

				public string CRMRefreshToken {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("crm_refreshtoken");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["crm_refreshtoken"] = value;
						}
				}

				public string CRMHostname {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("crm_hostname");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["crm_hostname"] = value;
						}
				}

				public string LoginLastName {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_loginlastname");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_loginlastname"] = value;
						}
				}

				public string LoginEmail {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_loginemail");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_loginemail"] = value;
						}
				}

				public string PartnersHostName {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_partnershostname");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_partnershostname"] = value;
						}
				}

				/// <summary>
				/// Holds the text exactly as stored in the attribute; no encryption or decryption
				/// happens in this class.
				/// </summary>
				public string DocuSignEncryptedAPIPassword {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_loginpasswordencrypted");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_loginpasswordencrypted"] = value;
						}
				}

				public string DocuSignSystemSendAccountGuid {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_systemsendaccountid");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_systemsendaccountid"] = value;
						}
				}

				public string DocuSignSystemSendUserId {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_systemsenduserid");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_systemsenduserid"] = value;
						}
				}

				public string EncryptionKey {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_encryptionkey");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_encryptionkey"] = value;
						}
				}

				public string DocuSignBaseUrl {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_server");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_server"] = value;
						}
				}

				public string DocuSignEmailSubject {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_emailsubject");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_emailsubject"] = value;
						}
				}

				public string DocuSignEmailBody {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<string>("docusign_emailbody");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_emailbody"] = value;
						}
				}

				/// <summary>
				/// Defaults to true: no entity, no attribute collection, or a null or empty string
				/// all read as true. Otherwise bool.TryParse decides, ignoring case. "false" gives
				/// false, and unparseable text such as "yes" also gives false. The setter writes
				/// "True" or "False".
				/// </summary>
				public bool UserProvisioningEnabled {
						get {
								if (_underlyingEntity == null || _underlyingEntity.Attributes == null) return true;
								string isEnabledStr = _underlyingEntity.GetAttributeValue<string>("docusign_userprovisioningenabled");
								if (isEnabledStr.IsNullOrEmpty()) return true;
								bool value = false;
								bool.TryParse(isEnabledStr, out value);
								return value;
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_userprovisioningenabled"] = value.ToString();
						}
				}

				public OptionSetValue DocuSignEnvironmentOSV {
						get {
								return (_underlyingEntity == null) ? null : _underlyingEntity.GetAttributeValue<OptionSetValue>("docusign_environmentlist");
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_environmentlist"] = value;
						}
				}
				/// <summary>
				/// Uses the same string encoding as UserProvisioningEnabled, but the default is
				/// false. Only text that parses as true, such as "True" or "true", turns the check
				/// on.
				/// </summary>
				public bool ShouldPerformRemainingEnvelopeCheck {
						get {
								if (_underlyingEntity == null || _underlyingEntity.Attributes == null) return false;
								string isChecked = _underlyingEntity.GetAttributeValue<string>("docusign_performremainingenvelopecheck");
								if (isChecked.IsNullOrEmpty()) return false;
								bool value = false;
								bool.TryParse(isChecked, out value);
								return value;
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_performremainingenvelopecheck"] = value.ToString();
						}
				}

				/// <summary>
				/// Parsed with the current culture. A missing, empty or unparseable value gives 0,
				/// not DEFAULT_ENVELOPE_WARNING_THRESHOLD_PERCENTAGE. For example, stored "12.5"
				/// reads as 12.5 under a culture with a dot decimal separator. The setter writes
				/// value.ToString() in that same culture.
				/// </summary>
				public double EnvelopeWarningThresholdPercentage {
						get {
								if (_underlyingEntity == null || _underlyingEntity.Attributes == null) return 0;
								string thresholdStr = _underlyingEntity.GetAttributeValue<string>("docusign_envelopewarningthreshold");
								double value = 0;
								double.TryParse(thresholdStr, out value);
								return value;
						}
						set {
								if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
										_underlyingEntity.Attributes["docusign_envelopewarningthreshold"] = value.ToString();
						}
				}


				/// <summary>
				/// Returns the wrapped instance itself, so every change made through the setters is
				/// visible on it. Persisting those changes is left to the caller.
				/// </summary>
				public Entity UnderlyingEntity {
						get {
								return _underlyingEntity;
						}
				}

				protected Entity _underlyingEntity;

				private DocuSignAccountConfigModel() {
						//suppress default constructor - logical name must always be supplied with the constructor
				}

				/// <summary>
				/// A null entity, or one with a different logical name, throws
				/// InvalidPluginExecutionException. Every instance therefore wraps a
				/// docusign_accountconfiguration record, and the null checks in the accessors only
				/// matter if a derived class reassigns _underlyingEntity.
				/// </summary>
				public DocuSignAccountConfigModel(Entity backingEntity) {
						if (backingEntity == null || backingEntity.LogicalName != LOGICAL_NAME)
								throw new InvalidPluginExecutionException("Cannot instantiate docusign user models without an entity with logical name " + LOGICAL_NAME);
						_underlyingEntity = backingEntity;
				}

				/// <summary>
				/// True only when the send account id, server URL, encrypted password and
				/// encryption key are all present. The names, user id and email settings are not
				/// checked. ResetToNewEnvironmentState clears all four required values.
				/// </summary>
				public bool IsValid() {
						return (!DocuSignSystemSendAccountGuid.IsNullOrEmpty() && !DocuSignBaseUrl.IsNullOrEmpty() && !DocuSignEncryptedAPIPassword.IsNullOrEmpty() && !EncryptionKey.IsNullOrEmpty());
				}

				///make this configuration look like a newly deployed DocuSign config entity
				public void ResetToNewEnvironmentState() {
						// Appends a marker rather than replacing the name. "Sales" becomes "Sales
						// - Login Required" and an empty name becomes "Login Required". A second
						// reset appends the suffix again.
						Name = Name.IsNullOrEmpty() ? "Login Required" : Name + " - Login Required";
						LoginFirstName = "";
						LoginLastName = "";
						LoginEmail = "";
						DocuSignEncryptedAPIPassword = "";
						DocuSignSystemSendAccountGuid = "";
						DocuSignSystemSendUserId = "";
						EncryptionKey = "";
						DocuSignBaseUrl = "";
						DocuSignEmailSubject = "";
						DocuSignEmailBody = "";
						// The flag and threshold go back to their read-time defaults of false and
						// 0. PartnersHostName, SignedNameFormat, UserProvisioningEnabled, the
						// environment option set and Id keep their current values.
						ShouldPerformRemainingEnvelopeCheck = false;
						EnvelopeWarningThresholdPercentage = 0;
						CRMRefreshToken = "";
						CRMHostname = "";
				}

				/// <summary>
				/// Builds the payload from the properties, not the raw attributes, so the same
				/// defaults and conversions apply. The flag, threshold and signed name format are
				/// sent as strings. The encrypted password, encryption key and provisioning flag
				/// are not included.
				/// </summary>
				public string ToJson() {
						DocuSignAccountConfigForJson acctConfigForJson = new DocuSignAccountConfigForJson() {
							docusign_accountconfigurationId = this.Id,
							docusign_name = this.Name,
							docusign_loginfirstname = this.LoginFirstName,
							docusign_loginlastname = this.LoginLastName,
							docusign_loginemail = this.LoginEmail,
							docusign_systemsendaccountid = this.DocuSignSystemSendAccountGuid,
							docusign_systemsenduserid = this.DocuSignSystemSendUserId,
							docusign_server = this.DocuSignBaseUrl,
							docusign_emailsubject = this.DocuSignEmailSubject,
							docusign_emailbody = this.DocuSignEmailBody,
							docusign_EnvironmentList = this.DocuSignEnvironmentOSV,
							docusign_performremainingenvelopecheck = this.ShouldPerformRemainingEnvelopeCheck.ToString(),
							docusign_envelopewarningthreshold = this.EnvelopeWarningThresholdPercentage.ToString(),
						  docusign_signednameformat = this.SignedNameFormat.ToString(),
							crm_refreshtoken = this.CRMRefreshToken,
							crm_hostname = this.CRMHostname,
							docusign_partnershostname = this.PartnersHostName
					};
						DataContractJsonSerializer acctConfigSerializer = new DataContractJsonSerializer(typeof(DocuSign.DSREST.DocuSignAccountConfigForJson));
						string jsonDataString = null;
						using (MemoryStream ms = new MemoryStream()) {
								acctConfigSerializer.WriteObject(ms, acctConfigForJson);
								// DataContractJsonSerializer writes UTF-8 by default, so decoding
								// the buffer with Encoding.UTF8 yields the JSON text. The using
								// block disposes the stream once the bytes are copied.
								jsonDataString = Encoding.UTF8.GetString(ms.ToArray());
						}
						return jsonDataString;
				}


		}
}
