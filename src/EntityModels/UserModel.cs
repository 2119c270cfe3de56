/*
 * Wraps a systemuser Entity and exposes its name and address attributes. It decides access from
 * two sources: the entity's own full name and access mode, and a Roles list of RoleModel objects
 * that the caller must assign, since the constructor does not load it. GetEmailAddress picks the
 * first non-empty value of three address attributes. HasPluginPermission combines the
 * system-account test with the role scans.
 */
using DocuSign;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace DocuSign.EntityModels
{
    [Serializable]
    public class UserModel
    {
        public static readonly string LOGICAL_NAME = "systemuser";
        public static readonly string SCHEMA_NAME = "SystemUser";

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
            // Only Entity.Id changes; no key attribute is written.
            set
            {
                if (_underlyingEntity != null)
                {
                    _underlyingEntity.Id = value;
                }

            }
        }

        public string FirstName
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("firstname");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["firstname"] = value;
                }
            }
        }

        public string MiddleName
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("middlename");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["middlename"] = value;
                }
            }
        }

        public string LastName
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("lastname");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["lastname"] = value;
                }
            }
        }

        /// <summary>
        /// Read as stored; the model does not build it from FirstName, MiddleName and LastName, so
        /// setting those leaves FullName unchanged.
        /// </summary>
        public string FullName
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("fullname");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["fullname"] = value;
                }
            }
        }

        public string InternalEmailAddress
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("internalemailaddress");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["internalemailaddress"] = value;
                }
            }
        }

        public string WindowsLiveId
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("windowsliveid");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["windowsliveid"] = value;
                }
            }
        }

        public string DomainName
        {
            get
            {
                if (_underlyingEntity == null)
                {
                    return null;
                }
                return _underlyingEntity.GetAttributeValue<string>("domainname");
            }
            set
            {
                if (_underlyingEntity != null && _underlyingEntity.Attributes != null)
                {
                    _underlyingEntity.Attributes["domainname"] = value;
                }
            }
        }

        /// <summary>
        /// Filled only by the caller; until it is assigned, HasAdminRole, HasDocuSignUserRole and
        /// HasDocuSignTraceRole all return false.
        /// </summary>
        public List<RoleModel> Roles { get; set; }

        public Entity UnderlyingEntity
        {
            get
            {
                return _underlyingEntity;
            }
        }

        private UserModel()
        {
        }

        public UserModel(Entity backingEntity)
        {
            if (backingEntity == null || backingEntity.LogicalName != LOGICAL_NAME)
            {
                throw new InvalidPluginExecutionException("Cannot instantiate system user models without an entity with logical name " + LOGICAL_NAME);
            }
            _underlyingEntity = backingEntity;
        }

        /// <summary>
        /// Falls back in a fixed order: internalemailaddress, then windowsliveid, then domainname.
        /// For example, with no internal address but a WindowsLiveId set, the WindowsLiveId is
        /// returned. When all three are empty the method returns null, so callers must handle a
        /// missing address.
        /// </summary>
        public string GetEmailAddress()
        {
            if (!InternalEmailAddress.IsNullOrEmpty())
            {
                return InternalEmailAddress;
            }
            if (!WindowsLiveId.IsNullOrEmpty())
            {
                return WindowsLiveId;
            }
            if (!DomainName.IsNullOrEmpty())
            {
                return DomainName;
            }
            return null;
        }

        public bool HasPluginPermission()
        {
            // Evaluates left to right and short-circuits, so the role list is never scanned for
            // the system account. HasDocuSignTraceRole is not part of this check, so a user whose
            // only role is the trace role gets false.
            return IsTheSystemUser() ||
                HasAdminRole() ||
                HasDocuSignUserRole()
                ;
        }

        public bool HasAdminRole()
        {
            // This guard lets a missing or empty list return false instead of reaching the
            // foreach.
            if (Roles.IsNullOrEmpty())
            {
                return false;
            }
            // Returns true on the first matching role, so duplicate roles and their order do not
            // change the result.
            foreach (var role in Roles)
            {
                if (role.IsAdminRole())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Performs the same scan as HasAdminRole, using RoleModel.IsDocuSignUserRole, which
        /// matches "docusignuser" in any letter case.
        /// </summary>
        public bool HasDocuSignUserRole()
        {
            if (Roles.IsNullOrEmpty())
            {
                return false;
            }
            foreach (var role in Roles)
            {
                if (role.IsDocuSignUserRole())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Performs the same scan using IsDocuSignTraceRole; a true result here does not feed into
        /// HasPluginPermission.
        /// </summary>
        public bool HasDocuSignTraceRole()
        {
            if (Roles.IsNullOrEmpty())
            {
                return false;
            }
            foreach (var role in Roles)
            {
                if (role.IsDocuSignTraceRole())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Case-sensitive, exact match on the full name; a null name returns false. The full name
        /// is composed from names a user can edit, so the built-in account must also be a support
        /// user (access mode 3), which an ordinary user cannot make himself.
        /// </summary>
        public bool IsTheSystemUser()
        {
            // Because of the ?. operator, a missing accessmode attribute compares null with 3,
            // which is false, so a record named SYSTEM that has no access mode is not treated as
            // the system user.
            return FullName == "SYSTEM" && _underlyingEntity.GetAttributeValue<OptionSetValue>("accessmode")?.Value == 3;
        }

    }
}
