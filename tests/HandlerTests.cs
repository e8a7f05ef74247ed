/*
 * Jobs 5 to 9: each message handler, resolved as the consumer resolves it, writes the catalog
 * entities of its message; a processed product keeps its PIM id lookup row and is published only
 * in production.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.B2B.Subscriber.Constants;
using Jalnotec.Pim.B2B.Subscriber.Features.Publish.Models;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalnotec.Pim.B2B.Subscriber.Tests
{
    /// <summary>
    /// Each test uses fresh Guids and Guid-suffixed names, so rows written by one test never match
    /// another test's lookups in the shared entity store.
    /// </summary>
    public class HandlerTests
    {
        [Fact]
        public async Task VariantTypeCreatesUpdatesAndDeletesStyleClassTraitsAndValues()
        {
            Guid classId = Guid.NewGuid(), traitId = Guid.NewGuid(), keptId = Guid.NewGuid(), droppedId = Guid.NewGuid(), imageId = Guid.NewGuid();
            // Builds one value of a trait: the hex code defaults to "#1A2B3C", and passing null
            // gives a value with no swatch, as the imageId value below has.
            object Value(Guid id, string value, string? hexCode = "#1A2B3C") => new { Id = id, PropertyValue = value, SwatchHexCode = hexCode };
            // The first message creates the class, a trait named Color and two values, Red and
            // Blue.
            await TestHost.HandleAsync(MessageType.VariantType, new
            {
                Id = classId, Name = $"Colors {classId}",
                VariantTypeProperties = new[] { new { Id = traitId, PropertyDisplayName = "Color", VariantTypePropertyValues = new[] { Value(keptId, "Red"), Value(droppedId, "Blue") } } },
            });
            // The second message for the same class renames the trait to Shade, renames keptId to
            // Crimson, leaves out droppedId and adds imageId, so the asserts below check update,
            // delete by omission and insert from one message.
            await TestHost.HandleAsync(MessageType.VariantType, new
            {
                Id = classId, Name = $"Colors {classId}",
                VariantTypeProperties = new[] { new { Id = traitId, PropertyDisplayName = "Shade", VariantTypePropertyValues = new[] { Value(keptId, "Crimson"), Value(imageId, "Print", null) } } },
            });

            var entities = TestHost.Entities;
            Assert.Equal("Shade", entities.GetEntity<StyleTrait>(traitId)?.Name);
            var kept = entities.GetEntity<StyleTraitValue>(keptId);
            // The stored swatch loses the leading '#': "#1A2B3C" is expected back as "1A2B3C".
            Assert.Equal(("Crimson", "1A2B3C"), (kept?.Value, kept?.SwatchColorValue));
            Assert.Null(entities.GetEntity<StyleTraitValue>(droppedId));
            Assert.Equal("Print", entities.GetEntity<StyleTraitValue>(imageId)?.Value);

            // A delete message needs only the id and IsDeleted; the handler reports Complete and
            // the whole class is removed.
            Assert.Equal(MessageProcessingResult.Complete, await TestHost.HandleAsync(MessageType.VariantType, new { Id = classId, IsDeleted = true }));
            Assert.Null(TestHost.Entities.GetEntity<StyleClass>(classId));
        }

        [Fact]
        public void BatchDeleteRemovesEveryMatchTrackedInTheUnitOfWork()
        {
            var entities = TestHost.Entities;
            var name = $"Batch {Guid.NewGuid()}";
            // Three classes share the Guid-based prefix, so the predicate matches exactly these
            // three and no rows from other tests.
            for (var i = 0; i < 3; i++)
            {
                entities.CreateEntity<StyleClass>($"{name} {i}");
            }

            // All three matches must be gone afterwards, which the assertion checks with the same
            // predicate.
            entities.BatchDelete<StyleClass>(x => x.Name.StartsWith(name), 2);
            Assert.Empty(entities.GetEntities<StyleClass>(x => x.Name.StartsWith(name)));
        }

        [Fact]
        public async Task CategoryTreeCreatesChildUnderParentWithAttributeTypeAndDeletesIt()
        {
            Guid parentId = Guid.NewGuid(), childId = Guid.NewGuid(), orphanId = Guid.NewGuid();
            var attributeType = $"Fabric {childId}";
            // The 7 characters of "shirts-" plus 120 x's make a 127-character segment, and the
            // assertion expects it stored unchanged.
            var urlSegment = "shirts-" + new string('x', 120);
            // This Property message must come first: it creates the attribute type that the
            // child's category property refers to by display name.
            await TestHost.HandleAsync(MessageType.Property, new { MappedToField = "_Attribute", NewDisplayName = attributeType });
            var websites = new[] { new { Name = "Main" } };
            // The parent is sent before the child so that the child's ParentId resolves to a
            // stored category.
            await TestHost.HandleAsync(MessageType.CategoryTree, new { Id = parentId, Name = "Clothes", Websites = websites });
            await TestHost.HandleAsync(MessageType.CategoryTree, new
            {
                Id = childId, ParentId = parentId, Name = "Shirts", UrlSegment = urlSegment, Websites = websites,
                Properties = new[] { new { PropertyDisplayName = attributeType, SortOrder = 1 } },
            });
            // This ParentId is a fresh Guid that no category carries, and the assertion expects no
            // category to be created for it.
            await TestHost.HandleAsync(MessageType.CategoryTree, new { Id = orphanId, ParentId = Guid.NewGuid(), Name = "Orphans", Websites = websites });

            var entities = TestHost.Entities;
            var parent = entities.GetEntities<Category>(x => x.PimCategoryId == parentId).Single();
            var child = entities.GetEntities<Category>(x => x.PimCategoryId == childId).Single();
            // The child's ParentId is compared with the parent's catalog Id, not with parentId,
            // because categories are found here by PimCategoryId.
            Assert.Equal((parent.Id, urlSegment), (child.ParentId, child.UrlSegment));
            var attributeTypeId = entities.GetEntity<AttributeType>(attributeType)!.Id;
            Assert.Contains(entities.GetEntities<CategoryAttributeType>(x => x.CategoryId == child.Id), x => x.AttributeTypeId == attributeTypeId);
            Assert.Empty(entities.GetEntities<Category>(x => x.PimCategoryId == orphanId));

            // The delete message still carries Name and Websites, like the other category
            // messages.
            await TestHost.HandleAsync(MessageType.CategoryTree, new { Id = childId, IsDeleted = true, Name = "Shirts", Websites = websites });
            Assert.Empty(TestHost.Entities.GetEntities<Category>(x => x.PimCategoryId == childId));
        }

        [Fact]
        public async Task PropertyAddsRenamesMergesAndDeletesAttributeValues()
        {
            var name = $"Color {Guid.NewGuid()}";
            // IsAdd with a null OldValue adds NewValue; otherwise the value matching OldValue is
            // renamed to NewValue.
            object Change(bool isAdd, string? oldValue, string newValue) => new { IsAdd = isAdd, OldValue = oldValue, NewValue = newValue };
            await TestHost.HandleAsync(MessageType.Property, new
            {
                MappedToField = "_Attribute", NewName = name,
                ValueChanges = new[] { Change(true, null, "Red"), Change(true, null, "Blue"), Change(true, null, "Navy") },
            });
            var entities = TestHost.Entities;
            var type = entities.GetEntity<AttributeType>(name)!;
            var red = entities.GetEntity<AttributeValue>(type.Id, "Red")!;

            // "red" matches the stored "Red" despite its case, and Blue is renamed onto the
            // existing Navy, so the type ends with two values rather than three.
            await TestHost.HandleAsync(MessageType.Property, new
            {
                MappedToField = "_Attribute", OldName = name, NewName = name,
                ValueChanges = new[] { Change(false, "red", "Crimson"), Change(false, "Blue", "Navy") },
            });
            entities = TestHost.Entities;
            // The rename keeps the row itself: Crimson carries Red's Id.
            Assert.Equal(red.Id, entities.GetEntity<AttributeValue>(type.Id, "Crimson")?.Id);
            Assert.Equal(new[] { "Crimson", "Navy" }, entities.GetEntities<AttributeValue>(x => x.AttributeTypeId == type.Id).Select(x => x.Value).OrderBy(x => x));

            // Deletion identifies the type by OldName alone.
            await TestHost.HandleAsync(MessageType.Property, new { MappedToField = "_Attribute", OldName = name, IsDeleted = true });
            Assert.Null(TestHost.Entities.GetEntity<AttributeType>(name));
        }

        [Fact]
        public async Task PropertyMappedToProductFieldSetsItsExternallyManagedFlag()
        {
            // A MappedToField other than _Attribute targets a field of the product entity
            // configuration, and IsExternallyManaged is expected to show up as SyncToPim on that
            // field.
            await TestHost.HandleAsync(MessageType.Property, new { MappedToField = "Vendor", NewName = "Vendor", IsExternallyManaged = true });
            var entities = TestHost.Entities;
            var product = entities.GetEntity<EntityConfiguration>("product")!;
            Assert.True(entities.GetEntity<PropertyConfiguration>(product.Id, "Vendor")?.SyncToPim);
        }

        [Fact]
        public async Task ProductIsCreatedWithLookupRowAndRenamedByALaterNumber()
        {
            Guid pimId = Guid.NewGuid(), parentPimId = Guid.NewGuid();
            var number = $"P-{pimId:N}";
            // Parent names a product number that does not exist yet; the handler is expected to
            // create that product so StyleParentId can point at it.
            await TestHost.HandleAsync(MessageType.Product, new
            {
                Id = pimId, ProductNumber = number, ProductTitle = "Plain shirt", ParentId = parentPimId, Parent = $"{number}-PARENT",
                Attributes = new[] { new { Name = "Size", Values = new[] { "M" } } },
                Documents = new[] { new { Name = "Care guide", Language = (string?)null } },
            });
            var created = TestHost.Entities.GetEntity<Product>(number)!;
            Assert.Equal(TestHost.Entities.GetEntity<Product>($"{number}-PARENT")?.Id, created.StyleParentId);
            Assert.Equal("Plain shirt", created.ShortDescription);
            Assert.Single(TestHost.Entities.GetEntities<ProductAttributeValue>(x => x.ProductId == created.Id));
            // A document with a null Language is stored with a null LanguageId.
            Assert.Null(TestHost.Entities.GetEntities<Document>(x => x.ParentId == created.Id).Single().LanguageId);

            // A later message with the same PIM id and a new number renames the same row, keeping
            // its Id, instead of creating another; it has no Attributes, so the product's
            // attribute values are expected to be cleared.
            await TestHost.HandleAsync(MessageType.Product, new { Id = pimId, ProductNumber = $"{number}-2" });
            Assert.Equal(created.Id, TestHost.Entities.GetEntity<Product>($"{number}-2")?.Id);
            Assert.Null(TestHost.Entities.GetEntity<Product>(number));
            Assert.Empty(TestHost.Entities.GetEntities<ProductAttributeValue>(x => x.ProductId == created.Id));
            // Lookup rows exist for both the product and its parent, and the product's row carries
            // the new number.
            var lookups = await TestHost.Services.CreateScope().ServiceProvider.GetRequiredService<IPimProductLookupService>().GetPimProductLookups(new[] { pimId, parentPimId });
            Assert.Equal(new[] { $"{number}-2", $"{number}-PARENT" }, lookups.Select(x => x.ProductNumber).OrderBy(x => x));
        }

        [Fact]
        public async Task ProductIsPublishedToTheOutboundQueueOnlyInProduction()
        {
            var tenantId = Guid.NewGuid();
            // The tenant comes from the inbound topic name: the published TenantId is expected to
            // be the Guid after the data-synchronization- prefix.
            using var inbound = TestHost.Setting(ConfigurationKeys.InboundConnectionString, TestHost.ServiceBus.ConnectionString($"data-synchronization-{tenantId}"));
            Guid qaId = Guid.NewGuid(), productionId = Guid.NewGuid();
            // This product is sent outside the Production setting, so it must not reach the
            // outbound queue.
            await TestHost.HandleAsync(MessageType.Product, new { Id = qaId, ProductNumber = $"P-{qaId:N}" });
            // The Production environment name applies only inside this block.
            using (TestHost.Setting(ConfigurationKeys.EnvironmentName, "Production"))
            {
                await TestHost.HandleAsync(MessageType.Product, new { Id = productionId, ProductNumber = $"P-{productionId:N}" });
            }

            await using var client = new ServiceBusClient(TestHost.ServiceBus.ConnectionString(TestHost.OutboundQueue));
            await using var receiver = client.CreateReceiver(TestHost.OutboundQueue);
            // Exactly one message is expected, the one for the production product.
            var message = await receiver.ReceiveMessageAsync(TimeSpan.FromSeconds(5));
            var published = JsonSerializer.Deserialize<PublishProductDto>(message.Body.ToString())!;
            Assert.Equal((tenantId, productionId), (published.TenantId, published.ProductId));
            // A second receive that returns null within one second shows that the first product
            // was not published.
            Assert.Null(await receiver.ReceiveMessageAsync(TimeSpan.FromSeconds(1)));
        }
    }
}
