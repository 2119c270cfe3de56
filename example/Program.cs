// The start: does the CRM server's part for one command. It opens the organization in the CRM
// server's stand-in (stubs/Crm), and creates, updates, deletes or lists records there as a user,
// so that the plugin steps registered on them run as the server runs them.
using Crm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Text.Json.Nodes;

// Options come in flag-value pairs ahead of the command. Without --org the organization file is
// crm-org.json in the working directory, and without --as the first system administrator acts.
string orgFile = "crm-org.json", who = null;
var rest = args.ToList();
// The loop stops at the first argument that is neither --org nor --as, or when fewer than two
// arguments remain, so a trailing --org with no value is left in place and fails the usage check.
while (rest.Count > 1 && rest[0].StartsWith("--"))
{
    if (rest[0] == "--org") orgFile = rest[1];
    else if (rest[0] == "--as") who = rest[1];
    else break;
    rest.RemoveRange(0, 2);
}
string[] commands = { "create", "update", "delete", "list" };
// Update and delete need an ID as the third argument, while create and list need only the entity
// name.
if (rest.Count < 2 || !commands.Contains(rest[0]) || (rest[0] != "create" && rest[0] != "list" && rest.Count < 3))
{
    Console.Error.WriteLine("usage: example [--org FILE] [--as USER] create|update|delete|list ENTITY [ID] [name=value]... [name:=JSON]...");
    return 2;
}
string command = rest[0], entityName = rest[1];
bool hasId = command == "update" || command == "delete";
Guid id = hasId ? Guid.Parse(rest[2]) : Guid.Empty;

var org = new Organization(orgFile);
var user = who == null ? org.FirstAdministrator() : org.FindUser(who);
if (user == null)
{
    Console.Error.WriteLine("No user " + who);
    return 2;
}
IOrganizationService service = org.ServiceFor(user.Id);

var entity = new Entity(entityName, id);
foreach (var pair in rest.Skip(hasId ? 3 : 2))
{
    // For count:=5, typed is 5 and plain is 6 (the = inside :=), so the value is parsed as JSON in
    // the file's notation and becomes the number 5. For title=a:=b, plain is 5 and comes first, so
    // the text a:=b is stored as a string.
    int typed = pair.IndexOf(":="), plain = pair.IndexOf('=');
    if (typed > 0 && typed < plain) entity[pair.Substring(0, typed)] = Organization.ReadValue(JsonNode.Parse(pair.Substring(typed + 2)));
    else if (plain > 0) entity[pair.Substring(0, plain)] = pair.Substring(plain + 1);
    else
    {
        Console.Error.WriteLine("Not an attribute: " + pair);
        return 2;
    }
}

// Failures raised by the service, including exceptions from plugin steps, exit with 1. Usage and
// user-lookup problems above exit with 2.
try
{
    switch (command)
    {
        case "create":
            // The record is read back so the output shows what the plugin steps wrote on it.
            id = service.Create(entity);
            Print(service.Retrieve(entityName, id, new ColumnSet(true)));
            break;
        case "update":
            service.Update(entity);
            Print(service.Retrieve(entityName, id, new ColumnSet(true)));
            break;
        case "delete":
            service.Delete(entityName, id);
            Console.WriteLine(id);
            break;
        case "list":
            foreach (var record in service.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }).Entities)
                Print(record);
            break;
    }
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
return 0;

static void Print(Entity record) =>
    Console.WriteLine(Organization.WriteRecord(record).ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
