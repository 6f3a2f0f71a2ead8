// The library's example: wires the repositories against the server that the connection string
// names and runs a few jobs.
// dotnet run --project example -- "Server=127.0.0.1,14333;User ID=sa;Password=any;Encrypt=false"
using Galrodex.RecyclingGuide.AzureAd;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Example;

// The connection string is the only argument; without one, args[0] throws before anything reaches
// the server.
var repositories = new Repositories(args[0], new AzureAdService());
Console.WriteLine($"Server: {await repositories.TargetGroups.AliveByVersionAsync()}");

// It is wrapped as a DTO because the node and the waste item keep their target groups as
// TargetGroupDto lists.
var targetGroup = new TargetGroupDto(await repositories.TargetGroups.CreateAsync(new TargetGroup { Name = "Kotitaloudet" }));
var documentType = await repositories.DocumentTypes.CreateAsync(new WasteDocumentType { Name = "Jätelaji" });
var propertyType = await repositories.PropertyTypes.CreateAsync(new PropertyType { Name = "Ohje" });
await repositories.DocumentTypeProperties.CreateAsync(new WasteDocumentTypeProperty
{
    WasteDocumentTypeId = documentType.Id, PropertyTypeId = propertyType.Id, Ordinal = 1
});

// The time of day in the name, as in "Lasi ja metalli 142530", keeps the nodes of repeated runs
// apart.
var node = await repositories.Nodes.SaveNewNode(new NodeDto
{
    Name = $"Lasi ja metalli {DateTime.UtcNow:HHmmss}", WasteDocumentTypeId = documentType.Id, TargetGroups = { targetGroup }
});
var wasteItem = await repositories.WasteItems.CreateWasteItem(new WasteItemDto
{
    Name = "Säilyketölkki", SavedBy = "example", TargetGroups = { targetGroup }, Nodes = { node },
    WasteSynonyms = { new WasteSynonymDto { Synonym = "tölkki" } }
});
Console.WriteLine($"Waste item {wasteItem.Id}: {wasteItem.Name} ({wasteItem.Slug}), synonyms: {string.Join(", ", wasteItem.WasteSynonyms.Select(s => s.Synonym))}");

var read = await repositories.Nodes.GetNode(node.Id);
Console.WriteLine($"Node {read.Id}: {read.Name}, Uri {read.Uri}, status {read.Status}, document type {read.WasteDocumentType?.Name} with {read.WasteDocumentType?.PropertyTypes.Count} property type(s), {read.WasteItems.Count} waste item(s)");

// The node as read back is passed, with its document type and property types filled in.
var draft = await repositories.DocumentVersions.CreateDraftFromNode(read, "example");
// The status comes from a fresh read made after the draft, not from the earlier read.
Console.WriteLine($"Draft {draft!.Id} with {draft.WasteDocumentProperties.Count} propert(y/ies); node status now {(await repositories.Nodes.GetNode(node.Id)).Status}");

// The pattern starts like the name given to the node above.
foreach (var found in await repositories.Nodes.SearchNodes(Array.Empty<int>(), targetGroup.Id, "Lasi*"))
{
    Console.WriteLine($"Found {found.Name} at {found.Uri}: {found.Status}, {found.WasteCount} waste item(s)");
}
