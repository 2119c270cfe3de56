/*
 * Handles creation of a docusign_request record as a command channel: its docusign_name picks an
 * operation and its docusign_request attribute carries a JSON list of parameters. Execute
 * validates the context, service and Target, deserializes the parameters, looks up a handler
 * through GetHandlerFor, and writes the handler's JSON string result into docusign_response on the
 * same Target entity. Because this runs before the record is saved, the response is stored with
 * the new record, and any exception thrown here fails the create instead. A new handler object is
 * built for each request, so nothing is shared between calls.
 */
using DocuSign.LanbeRio.DocuSignRequestHandlers;
using DocuSign.DSREST;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DocuSign.LanbeRio
{
    namespace PluginExecutionHandlers
    {
        public class DocuSignRequest_Create_PreOp : IPluginExecutionHandler
        {
            public void Execute(IPluginExecutionContext context, IOrganizationService service, ITracingService trace)
            {
                if (context == null)
                {
                    throw new InvalidPluginExecutionException("Cannot handle docusign requests without a plugin context");
                }
                
                if(service == null)
                {
                    throw new InvalidPluginExecutionException("Cannot handle docusign requests without an organization service");
                }

                // This only checks that a Target value is present; whether it is the right kind of
                // entity is checked next.
                if(context.InputParameters == null || context.InputParameters["Target"] == null)
                {
                    throw new InvalidPluginExecutionException("Failed to retrieve context 'target' input parameter");

                }

                // The as cast yields null for a non-Entity Target, such as an EntityReference,
                // which the next test turns into an exception.
                Entity docuSignRequestEnt = (context.InputParameters["Target"] as Entity);
                if(docuSignRequestEnt == null || docuSignRequestEnt.LogicalName != "docusign_request")
                {
                    throw new InvalidPluginExecutionException("Context input param was not a docusign_request Entity");
                }

                string strRequestName = null;
                // docusign_name is required because it alone selects the handler; a name that is
                // present but unsupported fails later, at the lookup.
                if(!docuSignRequestEnt.TryGetValue("docusign_name", out strRequestName))
                {
                    throw new InvalidPluginExecutionException("Missing required docusign_name attribute");
                }

                string strRequestParams = null;
                List<DocuSignRequestPayloadParam> requestParams = null;
                // An absent, null or empty docusign_request attribute gives the handler an empty
                // list rather than null, so handlers always receive a list.
                if (docuSignRequestEnt.TryGetValue("docusign_request", out strRequestParams) && !strRequestParams.IsNullOrEmpty())
                {
                    // The text must be a JSON array of DocuSignRequestPayloadParam objects; text
                    // the serializer cannot read makes ReadObject throw, which fails the create.
                    DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(List<DocuSignRequestPayloadParam>));
                    // The string is encoded as UTF-8 bytes because DataContractJsonSerializer
                    // reads from a stream, not a string.
                    using (MemoryStream paramMemStream = new MemoryStream(Encoding.UTF8.GetBytes(strRequestParams)))
                    {
                        requestParams = (List<DocuSignRequestPayloadParam>)jsonSerializer.ReadObject(paramMemStream);
                    }
                }
                else
                {
                    requestParams = new List<DocuSignRequestPayloadParam>();
                }

                // The lookup happens after parsing, so malformed parameters fail the create even
                // when the request name is unknown.
                IDocuSignRequestHandler requestHandler = GetHandlerFor(strRequestName);
                if(requestHandler == null)
                {
                    throw new InvalidPluginExecutionException("Encountered unsupported docusign request " + strRequestName);
                }

                string jsonSerializedResponse = requestHandler.GetJSONSerializedResponse(context, service, trace, requestParams);
                // Setting the attribute on the Target, rather than through service.Update, stores
                // the response as part of the record being created.
                docuSignRequestEnt.Attributes["docusign_response"] = jsonSerializedResponse;
            }

            /// <summary>
            /// Maps a request name to a freshly created handler, or returns null for an empty or
            /// unknown name; Execute turns that null into an error.
            /// </summary>
            protected IDocuSignRequestHandler GetHandlerFor(string strRequestName)
            {
                if (strRequestName.IsNullOrEmpty()) return null;

                IDocuSignRequestHandler requestHandler = null;

                // Matching ignores case through ToLower: for example, 'GetRefreshToken' becomes
                // 'getrefreshtoken' and selects GetRefreshTokenRequestHandler. Each of the 15
                // names maps to exactly one handler type.
                switch (strRequestName.ToLower())
                {
                    case "getrefreshtoken":
                        requestHandler = new GetRefreshTokenRequestHandler();
                        break;
                    case "setrefreshtoken":
                        requestHandler = new SetRefreshTokenRequestHandler();
                        break;
                    case "getdocusignentities":
                        requestHandler = new GetDocuSignEntitiesRequestHandler();
                        break;
                    case "getdevconfiguration":
                        requestHandler = new GetDevConfigurationRequestHandler();
                        break;
                    case "updateallenvelopestatus":
                        requestHandler = new UpdateAllEnvelopeStatusRequestHandler();
                        break;
                    case "addmembertoaccount":
                        requestHandler = new AddMemberToAccountRequestHandler();
                        break;
                    case "changedocusignenvironment":
                        requestHandler = new ChangeDocuSignEnvironmentRequestHandler();
                        break;
                    case "provisionnewdocusignaccount":
                        requestHandler = new ProvisionNewDocuSignAccountRequestHandler();
                        break;
                    case "getdocusignaccounts":
                        requestHandler = new GetDocuSignAccountsRequestHandler();
                        break;
                    case "logintodocusignaccount":
                        requestHandler = new LoginToDocuSignAccountRequestHandler();
                        break;
                    case "gotodocusign":
                        requestHandler = new GoToDocuSignRequestHandler();
                        break;
                    case "getfirstsignerenvelope":
                        requestHandler = new GetFirstSignerEnvelopeRequestHandler();
                        break;
                    // Callers must send 'getuserroleprivileges'; the handler type's own name is
                    // spelled differently.
                    case "getuserroleprivileges":
                        requestHandler = new GetUserRolesPrivilegesRequestHandler();
                        break;
                    case "validatememberaccountstatus":
                        requestHandler = new ValidateMemberAccountStatusRequestHandler();
                        break;
                    case "getpartnershostname":
                        requestHandler = new GetPartnersHostnameRequestHandler();
                        break;
                    // Unknown names fall through to null, which Execute reports as an unsupported
                    // request.
                    default:
                        requestHandler = null;
                        break;
                }
                return requestHandler;
            }
        }
    }
}
