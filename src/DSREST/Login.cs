/*
 * Defines the DataContract types that the JSON serializer maps to and from the REST request and
 * response bodies for login, user, account and envelope calls. Most classes only declare named
 * members. The few methods work on an already populated instance: ToJson re-serializes it,
 * GetMissingSOBOAccountSettings checks a login account's user settings, and
 * ContainsAtLeastOneAPIError scans an add-user response. Members marked IsRequired must appear in
 * incoming JSON or DataContractJsonSerializer rejects the whole document. Members without
 * DataMember are never written or read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DocuSign.DSREST {
	/// <summary>
	/// Top-level body of a login response: loginAccounts must be present, while apiPassword may be
	/// absent and then stays null.
	/// </summary>
	[DataContract]
	public class LoginAccountList {
		[DataMember(Name = "loginAccounts", IsRequired = true)]
		public List<LoginAccount> loginAccounts { get; set; }

		[DataMember(Name = "apiPassword", IsRequired = false)]
		public string apiPassword { get; set; }
	}
	[DataContract]
	public class LoginAccount {
		[DataMember(Name = "name", IsRequired = true)]
		public string name { get; set; }

		[DataMember(Name = "accountId", IsRequired = true)]
		public string accountId { get; set; }

		[DataMember(Name = "accountIdGuid", IsRequired = false)]
		public string accountIdGuid { get; set; }

		[DataMember(Name = "baseUrl", IsRequired = true)]
		public string baseUrl { get; set; }

		/// <summary>
		/// A required bool, so a missing or non-boolean value fails deserialization instead of
		/// defaulting to false.
		/// </summary>
		[DataMember(Name = "isDefault", IsRequired = true)]
		public bool isDefault { get; set; }

		[DataMember(Name = "userName", IsRequired = true)]
		public string userName { get; set; }

		[DataMember(Name = "userId", IsRequired = true)]
		public string userId { get; set; }

		[DataMember(Name = "email", IsRequired = true)]
		public string email { get; set; }

		[DataMember(Name = "siteDescription", IsRequired = true)]
		public string siteDescription { get; set; }

		/// <summary>
		/// Optional; when absent it stays null, and GetMissingSOBOAccountSettings guards against
		/// that with its IsNullOrEmpty check before looping.
		/// </summary>
		[DataMember(Name = "loginUserSettings", IsRequired = false)]
		public List<UserSetting> loginUserSettings { get; set; }

		/// <summary>
		/// Serializes this account with a fresh DataContractJsonSerializer into a memory stream and
		/// decodes the bytes as UTF-8, the serializer's default JSON encoding; only DataMember
		/// properties appear, under their Name values such as accountId.
		/// </summary>
		public string ToJson() {
			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LoginAccount));
			string jsonResult = null;
			using (MemoryStream stream = new MemoryStream()) {
				serializer.WriteObject(stream, this);
				// ToArray copies just the written bytes, so the text is taken before the stream is
				// disposed at the end of the using block.
				jsonResult = Encoding.UTF8.GetString(stream.ToArray());
			}
			return jsonResult;
		}

		/// <summary>
		/// Returns the display names of the four settings needed for sending on behalf of another
		/// user that this account does not have set to the exact string true; an empty list means
		/// all four are present.
		/// </summary>
		public List<string> GetMissingSOBOAccountSettings() {
			// Keys are lower-case so incoming names match case-insensitively after ToLower; values
			// are the names handed back to the caller. Each satisfied setting is removed, so
			// whatever remains is the missing set.
			Dictionary<string, string> requiredSettings = new Dictionary<string, string>	{
					{"canmanageaccount", "CanManageAccount"},
					{"cansendenvelope","CanSendEnvelope"},
					{"apiaccountwideaccess", "ApiAccountWideAccess"},
					{"allowsendonbehalfof", "AllowSendOnBehalfOf"}
				};

			// With no settings at all the loop is skipped and all four display names are returned.
			if (!(loginUserSettings.IsNullOrEmpty())) {
				foreach (UserSetting setting in loginUserSettings) {
					if (setting.name != null) {
						string settingName = setting.name.ToLower();
						// The value check is case-sensitive, so True or TRUE do not count.
						// Example: canManageAccount=true and canSendEnvelope=false removes only
						// canmanageaccount, leaving CanSendEnvelope, ApiAccountWideAccess and
						// AllowSendOnBehalfOf. A repeated setting is harmless because ContainsKey
						// fails once its key is gone.
						if (requiredSettings.ContainsKey(settingName) && setting.value == "true") {
							requiredSettings.Remove(settingName);
						}
					}
				}
			}
			// Copies the remaining values into a new list, in the dictionary's enumeration order.
			return new List<string>(requiredSettings.Values);
		}

	}

	/// <summary>
	/// Name/value pair used both in login responses and in NewUser.userSettings; value is a string,
	/// so booleans travel as text such as true.
	/// </summary>
	[DataContract]
	public class UserSetting {
		[DataMember(Name = "value", IsRequired = true)]
		public string value { get; set; }

		[DataMember(Name = "name", IsRequired = true)]
		public string name { get; set; }
	}

	[DataContract]
	public class ForgottenPasswordInfo {
		[DataMember(Name = "forgottenPasswordAnswer1", IsRequired = true)]
		public string forgottenPasswordAnswer1 { get; set; }

		[DataMember(Name = "forgottenPasswordAnswer2", IsRequired = true)]
		public string forgottenPasswordAnswer2 { get; set; }

		[DataMember(Name = "forgottenPasswordAnswer3", IsRequired = true)]
		public string forgottenPasswordAnswer3 { get; set; }

		[DataMember(Name = "forgottenPasswordAnswer4", IsRequired = true)]
		public string forgottenPasswordAnswer4 { get; set; }

		[DataMember(Name = "forgottenPasswordQuestion1", IsRequired = true)]
		public string forgottenPasswordQuestion1 { get; set; }

		[DataMember(Name = "forgottenPasswordQuestion2", IsRequired = true)]
		public string forgottenPasswordQuestion2 { get; set; }

		[DataMember(Name = "forgottenPasswordQuestion3", IsRequired = true)]
		public string forgottenPasswordQuestion3 { get; set; }

		[DataMember(Name = "forgottenPasswordQuestion4", IsRequired = true)]
		public string forgottenPasswordQuestion4 { get; set; }
	}

	/// <summary>
	/// Members without IsRequired are optional on read; only userSettings must be present.
	/// </summary>
	[DataContract]
	public class NewUser {
		[DataMember(Name = "lastName")]
		public string lastName { get; set; }

		[DataMember(Name = "firstName")]
		public string firstName { get; set; }

		[DataMember(Name = "password")]
		public string password { get; set; }

		[DataMember(Name = "userSettings", IsRequired = true)]
		public List<UserSetting> userSettings { get; set; }

		[DataMember(Name = "forgottenPasswordInfo", IsRequired = false)]
		public ForgottenPasswordInfo forgottenPasswordInfo { get; set; }

		[DataMember(Name = "userName")]
		public string userName { get; set; }

		[DataMember(Name = "email")]
		public string email { get; set; }
	}

	/// <summary>
	/// Request body for adding users: the newUsers list is sent together with a required accountId.
	/// </summary>
	[DataContract]
	public class AddUserRequest {
		[DataMember(Name = "accountId", IsRequired = true)]
		public string accountId { get; set; }

		[DataMember(Name = "newUsers", IsRequired = true)]
		public List<NewUser> newUsers { get; set; }
	}

	/// <summary>
	/// Error payload with a code and message, embedded per user in ResponseUser.errorDetails.
	/// </summary>
	[DataContract]
	public class ResponseError {
		[DataMember(Name = "errorCode", IsRequired = true)]
		public string errorCode { get; set; }

		[DataMember(Name = "message", IsRequired = true)]
		public string message { get; set; }

		/// <summary>
		/// Same stream pattern as LoginAccount.ToJson, writing only errorCode and message.
		/// </summary>
		public string ToJson() {
			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ResponseError));
			string jsonResult = null;
			using (MemoryStream stream = new MemoryStream()) {
				serializer.WriteObject(stream, this);
				jsonResult = Encoding.UTF8.GetString(stream.ToArray());
			}
			return jsonResult;
		}
	}

	/// <summary>
	/// Every member is optional, so a user entry may carry only errorDetails, which is the field
	/// ContainsAtLeastOneAPIError inspects.
	/// </summary>
	[DataContract]
	public class ResponseUser {
		[DataMember(Name = "userId", IsRequired = false)]
		public string userId { get; set; }

		[DataMember(Name = "uri", IsRequired = false)]
		public string uri { get; set; }

		[DataMember(Name = "email", IsRequired = false)]
		public string email { get; set; }

		[DataMember(Name = "userName", IsRequired = false)]
		public string userName { get; set; }

		[DataMember(Name = "errorDetails", IsRequired = false)]
		public ResponseError errorDetails { get; set; }
	}

	[DataContract]
	public class AddUserResponse {
		[DataMember(Name = "newUsers", IsRequired = true)]
		public List<ResponseUser> newUsers { get; set; }

		/// <summary>
		/// Reports whether the response carries a per-user error and, if so, outputs the first one
		/// in list order; firstErrorEncountered stays null whenever the result is false.
		/// </summary>
		public bool ContainsAtLeastOneAPIError(int? statusCode, out ResponseError firstErrorEncountered) {
			firstErrorEncountered = null;
			// An absent or empty newUsers list means no error, whatever the status code.
			if ((newUsers == null) || (newUsers.Count == 0)) {
				return false;
			}
			// A status from 200 through 300 inclusive counts as success and skips the scan. A null
			// statusCode makes both comparisons false, so the users are still scanned; for example
			// null or 400 with a user whose errorDetails has both code and message returns true.
			if (statusCode >= 200 && statusCode <= 300) {
				return false;
			}
			foreach (ResponseUser user in newUsers) {
				// A user counts as failed only when errorDetails exists and both errorCode and
				// message are non-empty; a code without a message is passed over.
				if (user.errorDetails != null && !string.IsNullOrEmpty(user.errorDetails.errorCode) &&
						!string.IsNullOrEmpty(user.errorDetails.message)) {
					firstErrorEncountered = user.errorDetails;
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Dates, counts and the plan id all arrive as strings and are not parsed here. accountName,
	/// distributorCode and accountIdGuid are required, so JSON missing any of them fails
	/// deserialization.
	/// </summary>
	[DataContract]
	public class AccountInfoResponse {
		[DataMember(Name = "currentPlanId", IsRequired = false)]
		public string currentPlanId { get; set; }

		[DataMember(Name = "planName", IsRequired = false)]
		public string planName { get; set; }

		[DataMember(Name = "planStartDate", IsRequired = false)]
		public string planStartDate { get; set; }

		[DataMember(Name = "planEndDate", IsRequired = false)]
		public string planEndDate { get; set; }

		[DataMember(Name = "billingPeriodStartDate", IsRequired = false)]
		public string billingPeriodStartDate { get; set; }

		[DataMember(Name = "billingPeriodEndDate", IsRequired = false)]
		public string billingPeriodEndDate { get; set; }

		[DataMember(Name = "billingPeriodEnvelopesSent", IsRequired = false)]
		public string billingPeriodEnvelopesSent { get; set; }

		[DataMember(Name = "billingPeriodEnvelopesAllowed", IsRequired = false)]
		public string billingPeriodEnvelopesAllowed { get; set; }

		[DataMember(Name = "suspensionStatus", IsRequired = false)]
		public string suspensionStatus { get; set; }

		[DataMember(Name = "accountName", IsRequired = true)]
		public string accountName { get; set; }

		[DataMember(Name = "connectPermission", IsRequired = false)]
		public string connectPermission { get; set; }			// "none|write|readonly"

		[DataMember(Name = "docuSignLandingUrl", IsRequired = false)]
		public string docuSignLandingUrl { get; set; }

		[DataMember(Name = "distributorCode", IsRequired = true)]
		public string distributorCode { get; set; }

		[DataMember(Name = "accountIdGuid", IsRequired = true)]
		public string accountIdGuid { get; set; }

		[DataMember(Name = "currencyCode", IsRequired = false)]
		public string currencyCode { get; set; }

		[DataMember(Name = "forgottenPasswordQuestionsCount", IsRequired = false)]
		public string forgottenPasswordQuestionsCount { get; set; }
	}

	/// <summary>
	/// Distributor credentials and plan defaults; only the two distributor fields are required on
	/// read.
	/// </summary>
	[DataContract]
	public class AccountProvisioningInfo {
		[DataMember(Name = "distributorCode", IsRequired = true)]
		public string distributorCode { get; set; }

		[DataMember(Name = "distributorPassword", IsRequired = true)]
		public string distributorPassword { get; set; }

		[DataMember(Name = "defaultPlanId", IsRequired = false)]		// Default plan selected for your merchant account
		public string defaultPlanId { get; set; }

		[DataMember(Name = "planPromotionText", IsRequired = false)]	// Promo code text string displayed for you to use to create a new account.
		public string planPromotionText { get; set; }

		[DataMember(Name = "defaultConnectionId", IsRequired = false)]
		public string defaultConnectionId { get; set; }	// Default connection selected for your merchant account. If strData is selected, this is the Id of the first connection defined (data connection).

		[DataMember(Name = "passwordRuleText", IsRequired = false)]		// Password creation rules for the new account.
		public string passwordRuleText { get; set; }

		[DataMember(Name = "purchaseOrderOrPromAllowed", IsRequired = false)]
		public string purchaseOrderOrPromAllowed { get; set; }
	}

	/// <summary>
	/// All five members are required, so a partial create-account response is rejected by the
	/// serializer rather than producing null fields.
	/// </summary>
	[DataContract]
	public class CreateAccountResponse {
		[DataMember(Name = "accountId", IsRequired = true)]
		public string accountId { get; set; }

		[DataMember(Name = "userId", IsRequired = true)]
		public string userId { get; set; }

		[DataMember(Name = "apiPassword", IsRequired = true)]
		public string apiPassword { get; set; }

		[DataMember(Name = "baseUrl", IsRequired = true)]
		public string baseUrl { get; set; }

		[DataMember(Name = "accountIdGuid", IsRequired = true)]
		public string accountIdGuid { get; set; }
	}

	/// <summary>
	/// Wraps the single required planId used inside CreateAccountRequest.
	/// </summary>
	[DataContract]
	public class PlanInformation {
		[DataMember(Name = "planId", IsRequired = true)]
		public string planId { get; set; }
	}

	[DataContract]
	public class ReferralInformation {
		[DataMember(Name = "userName", IsRequired = false)]
		public string userName { get; set; }

		[DataMember(Name = "socialId", IsRequired = false)]
		public string socialId { get; set; }

		[DataMember(Name = "provider", IsRequired = false)]
		public string provider { get; set; }
	}

	/// <summary>
	/// Request body for creating an account; it nests a NewUser as initialUser and a
	/// PlanInformation, with referralInformation optional.
	/// </summary>
	[DataContract]
	public class CreateAccountRequest {
		[DataMember(Name = "accountName", IsRequired = true)]
		public string accountName { get; set; }

		[DataMember(Name = "distributorCode", IsRequired = true)]
		public string distributorCode { get; set; }

		[DataMember(Name = "distributorPassword", IsRequired = true)]
		public string distributorPassword { get; set; }

		[DataMember(Name = "initialUser", IsRequired = true)]
		public NewUser initialUser { get; set; }

		[DataMember(Name = "planInformation", IsRequired = true)]
		public PlanInformation planInformation { get; set; }

		[DataMember(Name = "referralInformation", IsRequired = false)]
		public ReferralInformation referralInformation { get; set; }
	}

	/// <summary>
	/// One envelope's status entry: status, envelopeId and statusChangedDateTime are required, the
	/// related URIs optional, and the timestamp is kept as a string.
	/// </summary>
	[DataContract]
	public class EnvelopeStatusChange {
		[DataMember(Name = "status", IsRequired = true)]
		public string status { get; set; }

		[DataMember(Name = "documentsUri", IsRequired = false)]
		public string documentsUri { get; set; }

		[DataMember(Name = "recipientsUri", IsRequired = false)]
		public string recipientsUri { get; set; }

		[DataMember(Name = "envelopeUri", IsRequired = false)]
		public string envelopeUri { get; set; }

		[DataMember(Name = "envelopeId", IsRequired = true)]
		public string envelopeId { get; set; }

		[DataMember(Name = "customFieldsUri", IsRequired = false)]
		public string customFieldsUri { get; set; }

		[DataMember(Name = "notificationUri", IsRequired = false)]
		public string notificationUri { get; set; }

		[DataMember(Name = "statusChangedDateTime", IsRequired = true)]
		public string statusChangedDateTime { get; set; }

		[DataMember(Name = "documentsCombinedUri", IsRequired = false)]
		public string documentsCombinedUri { get; set; }

		[DataMember(Name = "certificateUri", IsRequired = false)]
		public string certificateUri { get; set; }

		[DataMember(Name = "templatesUri", IsRequired = false)]
		public string templatesUri { get; set; }
	}

	/// <summary>
	/// One page of envelope status results; the paging fields stay strings, and nextUri or
	/// previousUri are null when the response omits them.
	/// </summary>
	[DataContract]
	public class EnvelopeStatusResponse {
		[DataMember(Name = "resultSetSize", IsRequired = false)]
		public string resultSetSize { get; set; }

		[DataMember(Name = "totalSetSize", IsRequired = false)]
		public string totalSetSize { get; set; }

		[DataMember(Name = "startPosition", IsRequired = false)]
		public string startPosition { get; set; }

		[DataMember(Name = "endPosition", IsRequired = false)]
		public string endPosition { get; set; }

		[DataMember(Name = "nextUri", IsRequired = false)]
		public string nextUri { get; set; }

		[DataMember(Name = "previousUri", IsRequired = false)]
		public string previousUri { get; set; }

		[DataMember(Name = "envelopes", IsRequired = true)]
		public List<EnvelopeStatusChange> envelopes { get; set; }
	}

	/// <summary>
	/// All four members are strings, including show and required, so flag values go over the wire
	/// as text.
	/// </summary>
	[DataContract]
	public class CustomTextField {
		[DataMember(Name = "name", IsRequired = true)]
		public string name { get; set; }
		[DataMember(Name = "show", IsRequired = true)]
		public string show { get; set; }
		[DataMember(Name = "required", IsRequired = true)]
		public string required { get; set; }
		[DataMember(Name = "value", IsRequired = true)]
		public string value { get; set; }
	}

	[DataContract]
	public class RecipientList {
		[DataMember(Name = "signers", IsRequired = true)]
		public List<EnvelopeRecipient> signers { get; set; }
	}
	[DataContract]
	public class EnvelopeRecipient {
		[DataMember(Name = "recipientId", IsRequired = true)]
		public string recipientId { get; set; }
		[DataMember(Name = "name", IsRequired = true)]
		public string name { get; set; }
		[DataMember(Name = "email", IsRequired = true)]
		public string email { get; set; }
		[DataMember(Name = "clientUserId", IsRequired = false)]
		public string clientUserId { get; set; }
		/// <summary>
		/// An int, so it is always written as a number, 0 if never set, and it must be present on
		/// read.
		/// </summary>
		[DataMember(Name = "routingOrder", IsRequired = true)]
		public int routingOrder { get; set; }
	}

	/// <summary>
	/// Body for voiding an envelope: a status string plus the reason, both required.
	/// </summary>
	[DataContract]
	public class VoidEnvelopeRequest {
		[DataMember(Name = "status", IsRequired = true)]
		public string status { get; set; }
		[DataMember(Name = "voidedReason", IsRequired = true)]
		public string voidedReason { get; set; }
	}

	// https://docs.docusign.com/esign/restapi/Envelopes/Envelopes/create/
	[DataContract]
	public class CreateEnvelopeRequest {
		[DataMember(Name = "emailBlurb", IsRequired = false)]
		public string emailBlurb { get; set; }
		[DataMember(Name = "emailSubject", IsRequired = true)]
		public string emailSubject { get; set; }
		[DataMember(Name = "status", IsRequired = true)]
		public string status { get; set; }
		/// <summary>
		/// documents, textCustomFields and recipients are optional; when left null the serializer
		/// still writes them as JSON null.
		/// </summary>
		[DataMember(Name = "documents", IsRequired = false)]
		public List<EnvelopeDocument> documents { get; set; }
		[DataMember(Name = "textCustomFields", IsRequired = false)]
		public List<CustomTextField> textCustomFields { get; set; }
		[DataMember(Name = "recipients", IsRequired = false)]
		public RecipientList recipients { get; set; }
	}

	[DataContract]
	public class CreateEnvelopeResponse {
		[DataMember(Name = "envelopeId", IsRequired = true)]
		public string envelopeId { get; set; }
		[DataMember(Name = "uri", IsRequired = true)]
		public string uri { get; set; }
		[DataMember(Name = "statusDateTime", IsRequired = true)]
		public string statusDateTime { get; set; }
		[DataMember(Name = "status", IsRequired = true)]
		public string status { get; set; }
	}

	/// <summary>
	/// The JSON keys Error and ErrorDescription are capitalised unlike status and userId, and
	/// DataContract name matching is case-sensitive, so the keys must match exactly as written.
	/// </summary>
	[DataContract]
	public class ValidateMemberAccountStatusResponse {
		[DataMember(Name = "status", IsRequired = false)]
		public string status { get; set; }

		[DataMember(Name = "userId", IsRequired = false)]
		public string UserId { get; set; }
		[DataMember(Name = "Error", IsRequired = false)]
		public string Error { get; set; }
		[DataMember(Name = "ErrorDescription", IsRequired = false)]
		public string ErrorDescription { get; set; }
	}

	[DataContract]
	public class ViewResponse {
		[DataMember(Name = "url", IsRequired = true)]
		public string url { get; set; }

		/// <summary>
		/// Serializes to an object holding just url, using the same stream pattern as the other
		/// ToJson methods.
		/// </summary>
		public string ToJson() {
			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ViewResponse));
			string jsonResult = null;
			using (MemoryStream stream = new MemoryStream()) {
				serializer.WriteObject(stream, this);
				jsonResult = Encoding.UTF8.GetString(stream.ToArray());
			}
			return jsonResult;
		}
	}

	[DataContract]
	public class EnvelopeDocument {
		[DataMember(Name = "documentId", IsRequired = true)]
		public string documentId { get; set; }

		[DataMember(Name = "name", IsRequired = true)]
		public string name { get; set; }

		[DataMember(Name = "type", IsRequired = false)]
		public string type { get; set; }

		[DataMember(Name = "uri", IsRequired = false)]
		public string uri { get; set; }

		[DataMember(Name = "order", IsRequired = false)]
		public string order { get; set; }

		[DataMember(Name = "pages", IsRequired = false)]
		public string pages { get; set; }

		/// <summary>
		/// Has no DataMember attribute, so the serializer neither writes nor fills it; the raw
		/// content travels alongside the metadata in memory only.
		/// </summary>
		public byte[] FileBytes { get; set; }
	}
	/// <summary>
	/// Pairs a required envelope id with its document list, which may be absent.
	/// </summary>
	[DataContract]
	public class AssetResponse {
		[DataMember(Name = "envelopeId", IsRequired = true)]
		public string envelopeId { get; set; }

		[DataMember(Name = "envelopeDocuments", IsRequired = false)]
		public List<EnvelopeDocument> envelopeDocuments { get; set; }
	}

	/// <summary>
	/// Timestamps are kept as the strings received; only status, createdDateTime and envelopeId are
	/// required.
	/// </summary>
	[DataContract]
	public class EnvelopeResponse {
		[DataMember(Name = "status", IsRequired = true)]
		public string status { get; set; }

		[DataMember(Name = "emailSubject", IsRequired = false)]
		public string emailSubject { get; set; }

		[DataMember(Name = "emailBlurb", IsRequired = false)]
		public string emailBlurb { get; set; }

		[DataMember(Name = "createdDateTime", IsRequired = true)]
		public string createdDateTime { get; set; }

		[DataMember(Name = "deliveredDateTime", IsRequired = false)]
		public string deliveredDateTime { get; set; }

		[DataMember(Name = "sentDateTime", IsRequired = false)]
		public string sentDateTime { get; set; }

		[DataMember(Name = "completedDateTime", IsRequired = false)]
		public string completedDateTime { get; set; }

		[DataMember(Name = "envelopeId", IsRequired = true)]
		public string envelopeId { get; set; }
	}

	[DataContract]		// Only needed fields are defined
	public class GetRecipientViewRequest {
		/// <summary>
		/// All four members are required on read and are written even when null, so each should be
		/// set before sending.
		/// </summary>
		[DataMember(Name = "authenticationMethod", IsRequired = true)]
		public string authenticationMethod { get; set; }

		[DataMember(Name = "email", IsRequired = true)]
		public string email { get; set; }

		[DataMember(Name = "returnUrl", IsRequired = true)]
		public string returnUrl { get; set; }

		[DataMember(Name = "userName", IsRequired = true)]
		public string userName { get; set; }
	}

}
