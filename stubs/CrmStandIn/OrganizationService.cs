// Stand-in for a Dynamics CRM organization service, which can't be had here: a plain in-memory store.
// Create keeps the entity and prints it; RetrieveMultiple returns the kept records of the query's entity.
// Nothing else is called by Xrm.Logging, so the other members throw NotSupportedException.
namespace CrmStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// In-memory <see cref="IOrganizationService"/> holding the records created through it.
    /// </summary>
    public class OrganizationService : IOrganizationService
    {
        private readonly List<Entity> records = new List<Entity>();

        /// <summary>
        /// Stores the entity under a new id and prints its logical name and attributes.
        /// </summary>
        /// <param name="entity">Entity to store.</param>
        /// <returns>The id of the stored entity.</returns>
        public Guid Create(Entity entity)
        {
            entity.Id = Guid.NewGuid();
            this.records.Add(entity);

            Console.WriteLine("Created {0} {1}", entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
            {
                var option = attribute.Value as OptionSetValue;
                Console.WriteLine("  {0}: {1}", attribute.Key, option != null ? option.Value : attribute.Value);
            }

            return entity.Id;
        }

        /// <summary>
        /// Returns the stored records of the query's entity.
        /// </summary>
        /// <param name="query">A <see cref="QueryExpression"/>.</param>
        /// <returns>The matching records.</returns>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var entityName = ((QueryExpression)query).EntityName;
            return new EntityCollection(this.records.Where(r => r.LogicalName == entityName).ToList());
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            throw new NotSupportedException();
        }

        public void Update(Entity entity)
        {
            throw new NotSupportedException();
        }

        public void Delete(string entityName, Guid id)
        {
            throw new NotSupportedException();
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            throw new NotSupportedException();
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }
    }
}
