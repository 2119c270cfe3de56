/*
 * Base for DocuSign request handlers: holds a default JSON reply and two lookups that read a named
 * value from the request's parameter list.
 */
using DocuSign.DSREST;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public abstract class AbstractDocuSignRequestHandler
    {
        /// <summary>
        /// Default success reply available to subclasses.
        /// </summary>
        protected string _defaultReturnJSON = "{\"ok\":\"ok\"}";
        protected AbstractDocuSignRequestHandler()
        {

        }
        /// <summary>
        /// Stops at the first parameter whose Name equals strParamName exactly (case-sensitive) and
        /// parses its value. A null or empty list or name, a missing name, or an unparsable value
        /// returns false with result 0.
        /// </summary>
        protected bool TryGetParam(List<DocuSignRequestPayloadParam> requestParameters, string strParamName, out int result)
        {
            result = 0;
            if (requestParameters.IsNullOrEmpty() || strParamName.IsNullOrEmpty())
            {
                return false;
            }
            foreach (var param in requestParameters)
            {
                if (param.Name == strParamName)
                {
                    return int.TryParse(param.Value, out result);
                }
            }
            return false;
        }
        /// <summary>
        /// The first exact match returns true even when its value is null or empty, so callers
        /// check the value themselves.
        /// </summary>
        protected bool TryGetParam(List<DocuSignRequestPayloadParam> requestParameters, string strParamName, out string result)
        {
            result = null;
            if (requestParameters.IsNullOrEmpty() || strParamName.IsNullOrEmpty())
            {
                return false;
            }
            foreach (var param in requestParameters)
            {
                if (param.Name == strParamName)
                {
                    result = param.Value;
                    return true;
                }
            }
            return false;
        }
    }
}
