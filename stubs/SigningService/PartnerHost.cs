// Stands in for the partner host: checks a member's account status from the token that the
// plugin encrypts with the rotation key shared with it.
using DocuSign.DSREST;
using DocuSign.Integrations.Encryption;
using System.Security.Cryptography;
using System.Text;
using static DocuSign.LanbeRio.DocuSignRequestHandlers.ValidateMemberAccountStatusRequestHandler;

namespace SigningService
{
    public static class PartnerHost
    {
        public static void Map(WebApplication app, State state, ISet<string> hosts, string rotationKey)
        {
            app.MapPost("/partners/msdynamics/api/ValidateMemberAccountStatus", async (HttpContext http) =>
            {
                var request = Api.Read<ValidateMemberAccountStatusRequestJson>(await Api.Body(http));

                var crypto = new Crypto(new AesManaged());
                crypto.Init(rotationKey);
                string token = crypto.Decrypt(request.T);
                int comma = token.IndexOf(',');
                string userId = Encoding.UTF8.GetString(Convert.FromBase64String(token.Substring(0, comma)));
                string apiPassword = token.Substring(comma + 1);

                lock (state)
                {
                    var account = state.FindAccount(request.AccountId);
                    if (account == null)
                        return Answer(null, "ACCOUNT_NOT_FOUND", "The account " + request.AccountId + " does not exist.");
                    if (!Uri.TryCreate(request.BaseUrl, UriKind.Absolute, out Uri baseUrl) || baseUrl.Scheme != Uri.UriSchemeHttps || !hosts.Contains(baseUrl.Host) || request.BaseUrl != baseUrl.Scheme + "://" + baseUrl.Host)
                        return Answer(null, "INVALID_BASE_URL", "The base url " + request.BaseUrl + " is not the account's.");
                    var member = account.Members.FirstOrDefault(m => m.UserId == userId);
                    if (member == null && state.Accounts.Any(a => a.Members.Any(m => m.UserId == userId)))
                        return Answer(null, "USER_DOES_NOT_BELONG_TO_SPECIFIED_ACCOUNT", "The user does not belong to the specified account.");
                    if (member == null || apiPassword != account.ApiPassword)
                        return Answer(null, "USER_AUTHENTICATION_FAILED", "The user could not be authenticated.");
                    return Answer(new ValidateMemberAccountStatusResponse { status = member.Status, UserId = member.UserId }, null, null);
                }
            });
        }

        /// <summary>Answers 200 with the status, or with Error and ErrorDescription, which the handler reads from the body.</summary>
        static IResult Answer(ValidateMemberAccountStatusResponse response, string error, string description) =>
            Api.Json(response ?? new ValidateMemberAccountStatusResponse { Error = error, ErrorDescription = description });
    }
}
