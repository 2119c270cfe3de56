/*
 * Wraps a role Entity and classifies it by name: each Is...Role predicate lowercases the name and
 * compares it with a fixed lowercase string. The Privileges list is not loaded by the constructor
 * and stays null until a caller assigns it.
 */
using DocuSign;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace DocuSign.EntityModels
{
    [Serializable]
    public class RoleModel
    {
        public static readonly string LOGICAL_NAME = "role";
        public static readonly string SCHEMA_NAME = "Role";

        protected Entity _underlyingEntity;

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
                }

            }
        }

        public string Name
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("name");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["name"] = value;
                }
            }
        }

        /// <summary>
        /// Not stored in the entity, so assigning it changes nothing in UnderlyingEntity.
        /// </summary>
        public List<PrivilegeModel> Privileges { get; set; }

        public Entity UnderlyingEntity
        {
            get
            {
                return _underlyingEntity;
            }
        }

        private RoleModel()
        {

        }

        public RoleModel(Entity backingEntity)
        {
            if (backingEntity == null || backingEntity.LogicalName != LOGICAL_NAME)
            {
                throw new InvalidPluginExecutionException("Cannot instantiate system role models without an entity with logical name " + LOGICAL_NAME);
            }
            _underlyingEntity = backingEntity;
        }

        public bool IsAdminRole()
        {
            // "System Administrator" and "SYSTEM ADMINISTRATOR" both lowercase to the compared
            // text and return true. A null name returns false before ToLower runs, and extra or
            // missing spaces make the match fail.
            return Name != null && Name.ToLower() == "system administrator";
        }

        public bool IsDocuSignUserRole()
        {
            // The compared text has no space, so a role named "DocuSign User" does not match.
            return Name != null && Name.ToLower() == "docusignuser";
        }

        public bool IsDocuSignTraceRole()
        {
            return Name != null && Name.ToLower() == "docusign trace";
        }
    }
}
