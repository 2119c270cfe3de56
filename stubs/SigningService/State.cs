// Stands in for the e-signature service: its accounts, members, envelopes and distributor data,
// held in memory and seeded from seed.json.
using System.Text.Json;

namespace SigningService
{
    public class Member
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Status { get; set; } = "active";
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
    }

    public class Document
    {
        public string DocumentId { get; set; }
        public string Name { get; set; }
    }

    public class Signer
    {
        public string RecipientId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public int RoutingOrder { get; set; }
    }

    public class Envelope
    {
        public string EnvelopeId { get; set; }
        public string Status { get; set; }
        public DateTime StatusChangedDateTime { get; set; }
        public string EmailSubject { get; set; }
        public List<Document> Documents { get; set; } = new List<Document>();
        public List<Signer> Signers { get; set; } = new List<Signer>();
    }

    public class Account
    {
        public string AccountId { get; set; }
        public string AccountIdGuid { get; set; }
        public string Name { get; set; }
        public string ApiPassword { get; set; }
        public string SiteDescription { get; set; } = "";
        public List<Member> Members { get; set; } = new List<Member>();
        public List<Envelope> Envelopes { get; set; } = new List<Envelope>();

        public Member FindMember(string userIdOrEmail) => Members.FirstOrDefault(m =>
            m.UserId == userIdOrEmail || string.Equals(m.Email, userIdOrEmail, StringComparison.OrdinalIgnoreCase));
    }

    public class Distributor
    {
        public string Code { get; set; }
        public string Password { get; set; }
        public string DefaultPlanId { get; set; }
    }

    public class State
    {
        public Distributor Distributor { get; set; }
        public List<Account> Accounts { get; set; }

        public static State Load(string path) =>
            JsonSerializer.Deserialize<State>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        public Account FindAccount(string id) => Accounts.FirstOrDefault(a => a.AccountId == id || string.Equals(a.AccountIdGuid, id, StringComparison.OrdinalIgnoreCase));
    }
}
