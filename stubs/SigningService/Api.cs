// Stands in for the e-signature service's REST API: the calls that src/DSREST makes, answered in
// the shapes of its DataContracts from the state in memory.
using DocuSign.DSREST;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.Json;

namespace SigningService
{
    public static class Api
    {
        const string Root = "/restapi/v2/accounts/{accountId}";

        public static void Map(WebApplication app, State state)
        {
            app.MapGet("/restapi/v2/login_information", (HttpContext http) => Locked(state, () =>
            {
                var auth = Credentials(http);
                var logins = state.Accounts.Select(a => (account: a, member: Authenticated(a, auth))).Where(l => l.member != null).ToList();
                if (logins.Count == 0) return AuthenticationFailed();
                // apiPassword is always sent here, taken from the first matching account; the real
                // login_information call includes it only when api_password=true is requested.
                return Json(new LoginAccountList
                {
                    apiPassword = logins[0].account.ApiPassword,
                    loginAccounts = logins.Select((l, i) => new LoginAccount
                    {
                        name = l.account.Name,
                        accountId = l.account.AccountId,
                        accountIdGuid = l.account.AccountIdGuid,
                        baseUrl = $"https://{http.Request.Host}/restapi/v2/accounts/{l.account.AccountId}",
                        isDefault = i == 0,
                        userName = l.member.UserName,
                        userId = l.member.UserId,
                        email = l.member.Email,
                        siteDescription = l.account.SiteDescription,
                        loginUserSettings = l.member.Settings.Select(s => new UserSetting { name = s.Key, value = s.Value }).ToList(),
                    }).ToList(),
                });
            }));

            app.MapGet("/restapi/v2/accounts/provisioning", (HttpContext http) => Locked(state, () =>
                string.IsNullOrEmpty(http.Request.Headers["X-DocuSign-AppToken"])
                    ? Error(401, "INVALID_TOKEN_FORMAT", "The X-DocuSign-AppToken header is missing.")
                    : Json(new AccountProvisioningInfo { distributorCode = state.Distributor.Code, distributorPassword = state.Distributor.Password, defaultPlanId = state.Distributor.DefaultPlanId })));

            app.MapPost("/restapi/v2/accounts", async (HttpContext http) =>
            {
                var request = Read<CreateAccountRequest>(await Body(http));
                return Locked(state, () =>
                {
                    if (request.distributorCode != state.Distributor.Code || request.distributorPassword != state.Distributor.Password)
                        return Error(400, "INVALID_DISTRIBUTOR", "The distributor code or password is not valid.");
                    var member = NewMember(request.initialUser);
                    var account = new Account
                    {
                        AccountId = (state.Accounts.Max(a => long.Parse(a.AccountId)) + 1).ToString(),
                        AccountIdGuid = Guid.NewGuid().ToString(),
                        Name = request.accountName,
                        ApiPassword = Guid.NewGuid().ToString("N"),
                        Members = { member },
                    };
                    state.Accounts.Add(account);
                    return Json(new CreateAccountResponse
                    {
                        accountId = account.AccountId,
                        accountIdGuid = account.AccountIdGuid,
                        userId = member.UserId,
                        apiPassword = account.ApiPassword,
                        baseUrl = $"https://{http.Request.Host}/restapi/v2/accounts/{account.AccountId}",
                    }, 201);
                });
            });

            app.MapGet(Root + "/users", (HttpContext http, string accountId) => AsMember(state, http, accountId, (account, member) =>
                Json(new UserList
                {
                    users = account.Members.Select(m => new User { userName = m.UserName, userId = m.UserId, userType = "CompanyUser", userStatus = m.Status, uri = "/users/" + m.UserId, email = m.Email }).ToList(),
                })));

            app.MapPost(Root + "/users", async (HttpContext http, string accountId) =>
            {
                var request = Read<AddUserRequest>(await Body(http));
                return AsMember(state, http, accountId, (account, member) =>
                {
                    var existing = request.newUsers.FirstOrDefault(u => account.FindMember(u.email) != null);
                    if (existing != null)
                        return Error(400, "USER_ALREADY_EXISTS_IN_ACCOUNT", "Username and email combination already exists for this account: " + existing.email);
                    var added = request.newUsers.Select(NewMember).ToList();
                    account.Members.AddRange(added);
                    return Json(new AddUserResponse
                    {
                        newUsers = added.Select(m => new ResponseUser { userId = m.UserId, uri = "/users/" + m.UserId, email = m.Email, userName = m.UserName }).ToList(),
                    }, 201);
                });
            });

            app.MapGet(Root + "/envelopes", (HttpContext http, string accountId, string from_date) => AsMember(state, http, accountId, (account, member) =>
            {
                if (!DateTime.TryParseExact(from_date, "MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime from))
                    return Error(400, "INVALID_REQUEST_PARAMETER", "from_date is not a date: " + from_date);
                var changed = account.Envelopes.Where(e => e.StatusChangedDateTime >= from).ToList();
                // All changed envelopes come back as one result set; the real call pages them by
                // start_position and count.
                return Json(new EnvelopeStatusResponse
                {
                    resultSetSize = changed.Count.ToString(),
                    totalSetSize = changed.Count.ToString(),
                    startPosition = "0",
                    endPosition = Math.Max(0, changed.Count - 1).ToString(),
                    envelopes = changed.Select(e => new EnvelopeStatusChange
                    {
                        envelopeId = e.EnvelopeId,
                        status = e.Status,
                        statusChangedDateTime = e.StatusChangedDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture),
                        envelopeUri = "/envelopes/" + e.EnvelopeId,
                        documentsUri = "/envelopes/" + e.EnvelopeId + "/documents",
                        recipientsUri = "/envelopes/" + e.EnvelopeId + "/recipients",
                    }).ToList(),
                });
            }));

            app.MapGet(Root + "/envelopes/{envelopeId}/documents", (HttpContext http, string accountId, string envelopeId) => WithEnvelope(state, http, accountId, envelopeId, envelope =>
                Json(new AssetResponse
                {
                    envelopeId = envelope.EnvelopeId,
                    envelopeDocuments = envelope.Documents.Select((d, i) => new EnvelopeDocument { documentId = d.DocumentId, name = d.Name, type = "content", order = (i + 1).ToString(), pages = "1", uri = $"/envelopes/{envelope.EnvelopeId}/documents/{d.DocumentId}" })
                        .Append(new EnvelopeDocument { documentId = "certificate", name = "Summary", type = "summary", pages = "1", uri = $"/envelopes/{envelope.EnvelopeId}/documents/certificate" }).ToList(),
                })));

            app.MapGet(Root + "/envelopes/{envelopeId}/documents/combined", (HttpContext http, string accountId, string envelopeId) => WithEnvelope(state, http, accountId, envelopeId, envelope =>
                Results.Bytes(Pdf(new[] { envelope.EmailSubject, "Status: " + envelope.Status }.Concat(envelope.Documents.Select(d => d.Name))), "application/pdf")));

            app.MapGet(Root + "/envelopes/{envelopeId}/recipients", (HttpContext http, string accountId, string envelopeId) => WithEnvelope(state, http, accountId, envelopeId, envelope =>
                Json(new RecipientList
                {
                    signers = envelope.Signers.Select(s => new EnvelopeRecipient { recipientId = s.RecipientId, name = s.Name, email = s.Email, routingOrder = s.RoutingOrder }).ToList(),
                })));

            app.MapPost(Root + "/envelopes/{envelopeId}/views/recipient", async (HttpContext http, string accountId, string envelopeId) =>
            {
                var request = Read<GetRecipientViewRequest>(await Body(http));
                return WithEnvelope(state, http, accountId, envelopeId, envelope =>
                    envelope.Signers.Any(s => string.Equals(s.Name, request.userName, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Email, request.email, StringComparison.OrdinalIgnoreCase))
                        ? Json(new ViewResponse { url = $"https://{http.Request.Host}/Signing/StartInSession.aspx?t={Guid.NewGuid()}&envelopeId={envelope.EnvelopeId}" }, 201)
                        : Error(400, "UNKNOWN_ENVELOPE_RECIPIENT", "The recipient you have identified is not a valid recipient of the specified envelope."));
            });

            app.MapPost(Root + "/views/console", (HttpContext http, string accountId) => AsMember(state, http, accountId, (account, member) =>
                Json(new ViewResponse { url = $"https://{http.Request.Host}/Member/StartInSession.aspx?t={Guid.NewGuid()}&accountId={account.AccountId}" }, 201)));
        }

        static IResult Locked(State state, Func<IResult> answer)
        {
            lock (state) return answer();
        }

        /// <summary>Runs an account call for a member of the account named by the credentials.</summary>
        static IResult AsMember(State state, HttpContext http, string accountId, Func<Account, Member, IResult> answer) => Locked(state, () =>
        {
            var account = state.FindAccount(accountId);
            if (account == null) return Error(404, "INVALID_ACCOUNT_ID", "Invalid account ID " + accountId);
            var auth = Credentials(http);
            var member = Authenticated(account, auth);
            if (member == null) return AuthenticationFailed();
            if (!string.IsNullOrEmpty(auth.sendOnBehalfOf) && account.FindMember(auth.sendOnBehalfOf) == null)
                return Error(400, "SEND_ON_BEHALF_OF_USER_NOT_MEMBER", "The send-on-behalf-of user is not a member of the account.");
            return answer(account, member);
        });

        static IResult WithEnvelope(State state, HttpContext http, string accountId, string envelopeId, Func<Envelope, IResult> answer) =>
            AsMember(state, http, accountId, (account, member) =>
            {
                var envelope = account.Envelopes.FirstOrDefault(e => string.Equals(e.EnvelopeId, envelopeId, StringComparison.OrdinalIgnoreCase));
                return envelope == null ? Error(404, "ENVELOPE_DOES_NOT_EXIST", "The envelope " + envelopeId + " does not exist.") : answer(envelope);
            });

        static (string username, string password, string sendOnBehalfOf) Credentials(HttpContext http)
        {
            try
            {
                var header = JsonDocument.Parse(http.Request.Headers["X-DocuSign-Authentication"].ToString()).RootElement;
                string Field(string name) => header.TryGetProperty(name, out var value) ? value.GetString() : null;
                // Only Username, Password and SendOnBehalfOf are read; the real header
                // authentication also requires a valid IntegratorKey, which is never checked here.
                return (Field("Username"), Field("Password"), Field("SendOnBehalfOf"));
            }
            catch (JsonException)
            {
                return (null, null, null);
            }
        }

        /// <summary>The member that the user name (e-mail or user id) names, when the password is its own or the account's API password.</summary>
        static Member Authenticated(Account account, (string username, string password, string sendOnBehalfOf) auth)
        {
            if (string.IsNullOrEmpty(auth.username) || string.IsNullOrEmpty(auth.password)) return null;
            var member = account.FindMember(auth.username);
            return member != null && (member.Password == auth.password || account.ApiPassword == auth.password) ? member : null;
        }

        static IResult AuthenticationFailed() => Error(401, "USER_AUTHENTICATION_FAILED", "One or both of Username and Password are invalid.");

        static Member NewMember(NewUser user) => new Member
        {
            UserId = Guid.NewGuid().ToString(),
            UserName = user.userName,
            Email = user.email,
            Password = user.password,
            Settings = (user.userSettings ?? new List<UserSetting>()).ToDictionary(s => s.name, s => s.value),
        };

        public static async Task<string> Body(HttpContext http)
        {
            using var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        public static T Read<T>(string json)
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static IResult Json<T>(T value, int status = 200)
        {
            using var stream = new MemoryStream();
            new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            return Results.Text(Encoding.UTF8.GetString(stream.ToArray()), "application/json", Encoding.UTF8, status);
        }

        static IResult Error(int status, string code, string message) => Json(new ResponseError { errorCode = code, message = message }, status);

        /// <summary>A one-page PDF that lists the given lines.</summary>
        static byte[] Pdf(IEnumerable<string> lines)
        {
            string text = string.Join(" 0 -18 Td ", lines.Select(l => "(" + (l ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj"));
            string content = "BT /F1 14 Tf 72 720 Td " + text + " ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }
}
