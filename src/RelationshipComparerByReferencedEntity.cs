using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;

namespace DocuSign
{
    /// <summary>
    /// Orders one-to-many relationships alphabetically by referenced entity, ignoring case.
    /// </summary>
    public class RelationshipComparerByReferencedEntity : IComparer<OneToManyRelationshipMetadata>
    {
        public int Compare(OneToManyRelationshipMetadata x, OneToManyRelationshipMetadata y)
        {
            return string.Compare(x?.ReferencedEntity, y?.ReferencedEntity, StringComparison.OrdinalIgnoreCase);
        }
    }
}
