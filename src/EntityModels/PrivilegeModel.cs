/*
 * Wraps a privilege Entity, exposes its Id and name, and defines equality by record Id, so two
 * instances wrapping the same record compare and hash as equal.
 */
using DocuSign;
using Microsoft.Xrm.Sdk;
using System;

namespace DocuSign.EntityModels
{
    [Serializable]
    public class PrivilegeModel
    {
        public static readonly string LOGICAL_NAME = "privilege";
        public static readonly string SCHEMA_NAME = "Privilege";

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
            // Unlike the docusign_ models, this setter changes only Entity.Id and writes no key
            // attribute.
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

        public Entity UnderlyingEntity
        {
            get
            {
                return _underlyingEntity;
            }
        }

        private PrivilegeModel()
        {

        }

        public PrivilegeModel(Entity backingEntity)
        {
            if (backingEntity == null || backingEntity.LogicalName != LOGICAL_NAME)
            {
                throw new InvalidPluginExecutionException("Cannot instantiate system role models without an entity with logical name " + LOGICAL_NAME);
            }
            _underlyingEntity = backingEntity;
        }

        /// <summary>
        /// Two models are equal when their Ids format to the same string, which for Guids is the
        /// same as Guid equality. A null argument or an object of another type returns false
        /// through the as-cast. Two unsaved entities that both read Guid.Empty compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            PrivilegeModel model = obj as PrivilegeModel;
            if (model == null)
            {
                return false;
            }
            return (Id.ToString() == model.Id.ToString());
        }

        public override int GetHashCode()
        {
            // Hashes the same Id that Equals compares, so equal models produce equal hash codes,
            // as hash-based collections require.
            return Id.GetHashCode();
        }

    }
}
