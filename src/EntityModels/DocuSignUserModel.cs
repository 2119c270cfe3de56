/*
 * Wraps an Entity whose logical name is docusign_user, mapping its attributes to typed properties:
 * reads go through GetAttributeValue and writes go into the shared entity's Attributes. ToJson
 * copies those same properties into a DocuSignUserForJson object and serializes it with
 * DataContractJsonSerializer, so the JSON reflects whatever the entity holds at the moment of the
 * call.
 */
using DocuSign;
using DocuSign.DSREST;
using Microsoft.Xrm.Sdk;
using System;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DocuSign.EntityModels
{
    [Serializable]
    public class DocuSignUserModel
    {
        public static readonly string LOGICAL_NAME = "docusign_user";
        public static readonly string SCHEMA_NAME = "docusign_user";

        protected Entity _underlyingEntity;

        /// <summary>
        /// Setting Id also writes the docusign_userid attribute, keeping the entity key and the key
        /// attribute equal; when there is no Attributes collection, only Entity.Id changes.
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
                    if (_underlyingEntity.Attributes != null)
                    {
                        _underlyingEntity.Attributes["docusign_userid"] = value;
                    }
                }

            }
        }

        /// <summary>
        /// Holds a string copy of an id, kept separately from the SystemUserRef lookup; nothing
        /// here keeps the two in step.
        /// </summary>
        public string CrmUserId
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_crmuserid");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_crmuserid"] = value;
                }
            }
        }

        /// <summary>
        /// Returns null when the lookup is unset, because GetAttributeValue yields default for
        /// missing keys.
        /// </summary>
        public EntityReference SystemUserRef
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<EntityReference>("docusign_systemuser");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_systemuser"] = value;
                }
            }
        }

        public string DocuSignFullName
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

        /// <summary>
        /// Mind the mapping: DocuSignId reads docusign_docusignuserid, while DocuSignEmailId below
        /// reads docusign_docusignid. ToJson writes each value under the field named after its
        /// attribute.
        /// </summary>
        public string DocuSignId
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

        public string DocuSignEmailId
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("docusign_docusignid");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_docusignid"] = value;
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
                return _underlyingEntity.GetAttributeValue<EntityReference>("docusign_docusignaccountusersid");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["docusign_docusignaccountusersid"] = value;
                }
            }
        }

        public Entity UnderlyingEntity
        {
            get
            {
                return _underlyingEntity;
            }
        }

        private DocuSignUserModel()
        {

        }

        /// <summary>
        /// Accepts only an entity whose LogicalName is exactly docusign_user; a null entity or any
        /// other entity throws InvalidPluginExecutionException. Every instance made here therefore
        /// has an entity behind Id and the properties.
        /// </summary>
        public DocuSignUserModel(Entity backingEntity)
        {
            if (backingEntity == null || backingEntity.LogicalName != LOGICAL_NAME)
            {
                throw new InvalidPluginExecutionException("Cannot instantiate docusign user models without an entity with logical name " + LOGICAL_NAME);
            }
            _underlyingEntity = backingEntity;

        }

        /// <summary>
        /// Copies five properties into the JSON object, each under a field named after the
        /// attribute it came from; for example, DocuSignEmailId goes to docusign_docusignid. String
        /// attributes missing from the entity arrive as null, and Id arrives as its Guid.
        /// </summary>
        public string ToJson()
        {
            DocuSignUserForJson jsonObj = new DocuSignUserForJson
            {
                docusign_crmuserid = CrmUserId,
                docusign_docusignid = DocuSignEmailId,
                docusign_docusignuserid = DocuSignId,
                docusign_name = DocuSignFullName,
                docusign_userId = Id
            };

            // DataContractJsonSerializer writes UTF-8 bytes by default, which is why the buffer is
            // decoded with Encoding.UTF8; a different encoding here would garble non-ASCII names.
            var serializer = new DataContractJsonSerializer(typeof(DocuSignUserForJson));
            string json = null;
            // ToArray copies the bytes before the using block disposes the stream, so json stays
            // valid after the block ends.
            using (var ms = new System.IO.MemoryStream())
            {
                serializer.WriteObject(ms, jsonObj);
                json = Encoding.UTF8.GetString(ms.ToArray());
            }
            return json;
        }
    }
}
