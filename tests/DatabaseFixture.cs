using System.Data.SqlClient;
using Galrodex.RecyclingGuide.AzureAd;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Example;
using Galrodex.RecyclingGuide.SqlServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galrodex.RecyclingGuide.Data.Tests;

/// <summary>
/// Starts the stand-in SQL Server in-process on a free port, with a fresh database file and
/// db/schema.sql, and wires the repositories as the example does.
/// </summary>
public sealed class DatabaseFixture : IDisposable
{
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"recyclingguide-{Guid.NewGuid():N}.db");
    private readonly TdsServer _server;

    public DatabaseFixture()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "db", "schema.sql"))) root = root.Parent!;
        _server = TdsServer.Start(0, _databasePath, Path.Combine(root.FullName, "db", "schema.sql"));
        ConnectionString = $"Server=127.0.0.1,{_server.Port};User ID=sa;Password=any;Encrypt=false";
        Repositories = new Repositories(ConnectionString, new AzureAdService(), reviewTimeIntervalDays: 30);

        // SearchNodes counts the children of document type 2 as fractions, so the fresh database's
        // first two types are made here.
        Repositories.DocumentTypes.CreateAsync(new WasteDocumentType { Name = "Jäteryhmä" }).GetAwaiter().GetResult();
        FractionType = Repositories.DocumentTypes.CreateAsync(new WasteDocumentType { Name = "Jae" }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The document type with id 2.
    /// </summary>
    public WasteDocumentType FractionType { get; }

    public string ConnectionString { get; }

    public Repositories Repositories { get; }

    public async Task<TargetGroupDto> TargetGroup(string name = "Kotitaloudet")
    {
        return new TargetGroupDto(await Repositories.TargetGroups.CreateAsync(new TargetGroup { Name = name }));
    }

    /// <summary>
    /// A document type with the given property types, in that order.
    /// </summary>
    public async Task<WasteDocumentType> DocumentType(params string[] propertyTypes)
    {
        var type = await Repositories.DocumentTypes.CreateAsync(new WasteDocumentType { Name = "Jätelaji" });
        for (var i = 0; i < propertyTypes.Length; i++)
        {
            var propertyType = await Repositories.PropertyTypes.CreateAsync(new PropertyType { Name = propertyTypes[i] });
            await Repositories.DocumentTypeProperties.CreateAsync(new WasteDocumentTypeProperty
            {
                WasteDocumentTypeId = type.Id, PropertyTypeId = propertyType.Id, Ordinal = propertyTypes.Length - i
            });
        }
        return type;
    }

    public async Task<NodeDto> Node(string name, WasteDocumentType type, TargetGroupDto targetGroup, int? parentNodeId = null)
    {
        return await Repositories.Nodes.SaveNewNode(new NodeDto
        {
            Name = name, WasteDocumentTypeId = type.Id, ParentNodeId = parentNodeId, TargetGroups = { targetGroup }
        });
    }

    public void Dispose()
    {
        SqlConnection.ClearAllPools();
        _server.Dispose();
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_databasePath) + "*")) File.Delete(file);
    }
}

[CollectionDefinition("Database")]
public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
}
