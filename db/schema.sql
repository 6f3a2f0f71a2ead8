-- Schema of the recycling guide's database (T-SQL, SQL Server). Batches are split by GO.
-- Every table's first column is its identity key Id, and no other column is named Id: the
-- repositories split joined rows on "Id".

CREATE TABLE TargetGroup (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100) NOT NULL
);
GO

CREATE TABLE WasteDocumentType (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100) NOT NULL
);
GO

CREATE TABLE PropertyType (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100) NOT NULL
);
GO

CREATE TABLE WasteDocumentTypeProperty (
    Id int IDENTITY(1,1) PRIMARY KEY,
    WasteDocumentTypeId int NOT NULL REFERENCES WasteDocumentType(Id),
    PropertyTypeId int NOT NULL REFERENCES PropertyType(Id),
    Ordinal int NOT NULL
);
GO

CREATE TABLE [Node] (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(200) COLLATE Finnish_Swedish_CI_AS NOT NULL,
    ParentNodeId int NULL REFERENCES [Node](Id),
    WasteDocumentTypeId int NOT NULL REFERENCES WasteDocumentType(Id),
    Slug nvarchar(200) NOT NULL,
    Uri nvarchar(200) NOT NULL,
    SaveDate datetime2 NOT NULL
);
GO

CREATE TABLE WasteDocumentVersion (
    Id int IDENTITY(1,1) PRIMARY KEY,
    NodeId int NOT NULL REFERENCES [Node](Id),
    VersionGuid uniqueidentifier NOT NULL,
    SaveDate datetime2 NOT NULL,
    PublishDate datetime2 NULL,
    UnpublishDate datetime2 NULL,
    ReviewDate datetime2 NOT NULL,
    ReviewedDate datetime2 NULL,
    IsPublished bit NOT NULL,
    SavedBy nvarchar(100) NOT NULL,
    Reviewer nvarchar(100) NULL
);
GO

CREATE TABLE WasteDocumentProperty (
    Id int IDENTITY(1,1) PRIMARY KEY,
    WasteDocumentVersionId int NOT NULL REFERENCES WasteDocumentVersion(Id),
    PropertyTypeId int NOT NULL REFERENCES PropertyType(Id),
    Value nvarchar(max) NULL
);
GO

CREATE TABLE WasteItem (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(200) NOT NULL,
    Slug nvarchar(200) NOT NULL,
    WasteItemDescription nvarchar(max) NULL,
    SaveDate datetime2 NOT NULL,
    SavedBy nvarchar(100) NOT NULL
);
GO

CREATE TABLE InternalNote (
    Id int IDENTITY(1,1) PRIMARY KEY,
    NodeId int NULL REFERENCES [Node](Id),
    WasteItemId int NULL REFERENCES WasteItem(Id),
    Data nvarchar(max) NOT NULL,
    SaveDate datetime2 NOT NULL,
    SavedBy nvarchar(100) NOT NULL
);
GO

CREATE TABLE WasteSynonym (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Synonym nvarchar(200) NOT NULL,
    SaveDate datetime2 NOT NULL
);
GO

CREATE TABLE WasteTreatment (
    Id int IDENTITY(1,1) PRIMARY KEY,
    TreatmentName nvarchar(200) NOT NULL,
    TargetGroupId int NOT NULL REFERENCES TargetGroup(Id)
);
GO

CREATE TABLE DisposalInstruction (
    Id int IDENTITY(1,1) PRIMARY KEY,
    DisposalInstructionName nvarchar(200) NOT NULL
);
GO

CREATE TABLE ChangeLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Description nvarchar(max) NOT NULL,
    SaveDate datetime2 NOT NULL,
    SavedBy nvarchar(100) NOT NULL
);
GO

CREATE TABLE Media (
    Id int IDENTITY(1,1) PRIMARY KEY,
    FileName nvarchar(260) NOT NULL
);
GO

CREATE TABLE SearchTermLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    SearchTerm nvarchar(200) NOT NULL,
    SaveDate datetime2 NOT NULL
);
GO

CREATE TABLE NodeTargetGroup (
    Id int IDENTITY(1,1) PRIMARY KEY,
    NodeId int NOT NULL REFERENCES [Node](Id),
    TargetGroupId int NOT NULL REFERENCES TargetGroup(Id)
);
GO

CREATE TABLE NodeWasteSynonym (
    Id int IDENTITY(1,1) PRIMARY KEY,
    NodeId int NOT NULL REFERENCES [Node](Id),
    WasteSynonymId int NOT NULL REFERENCES WasteSynonym(Id)
);
GO

CREATE TABLE WasteItemNode (
    Id int IDENTITY(1,1) PRIMARY KEY,
    WasteItemId int NOT NULL REFERENCES WasteItem(Id),
    NodeId int NOT NULL REFERENCES [Node](Id)
);
GO

CREATE TABLE WasteItemTargetGroup (
    Id int IDENTITY(1,1) PRIMARY KEY,
    WasteItemId int NOT NULL REFERENCES WasteItem(Id),
    TargetGroupId int NOT NULL REFERENCES TargetGroup(Id)
);
GO

CREATE TABLE WasteItemTreatment (
    Id int IDENTITY(1,1) PRIMARY KEY,
    WasteItemId int NOT NULL REFERENCES WasteItem(Id),
    WasteTreatmentId int NOT NULL REFERENCES WasteTreatment(Id)
);
GO

CREATE TABLE WasteItemDisposalInstruction (
    Id int IDENTITY(1,1) PRIMARY KEY,
    WasteItemId int NOT NULL REFERENCES WasteItem(Id),
    DisposalInstructionId int NOT NULL REFERENCES DisposalInstruction(Id)
);
GO

CREATE TABLE WasteItemSynonym (
    Id int IDENTITY(1,1) PRIMARY KEY,
    WasteItemId int NOT NULL REFERENCES WasteItem(Id),
    WasteSynonymId int NOT NULL REFERENCES WasteSynonym(Id)
);
GO

CREATE TABLE WasteDocumentTreatment (
    Id int IDENTITY(1,1) PRIMARY KEY,
    WasteDocumentVersionId int NOT NULL REFERENCES WasteDocumentVersion(Id),
    WasteTreatmentId int NOT NULL REFERENCES WasteTreatment(Id)
);
GO

CREATE TABLE WasteDocumentDisposalInstruction (
    Id int IDENTITY(1,1) PRIMARY KEY,
    WasteDocumentVersionId int NOT NULL REFERENCES WasteDocumentVersion(Id),
    DisposalInstructionId int NOT NULL REFERENCES DisposalInstruction(Id)
);
GO

CREATE TABLE DisposalInstructionTargetGroup (
    Id int IDENTITY(1,1) PRIMARY KEY,
    DisposalInstructionId int NOT NULL REFERENCES DisposalInstruction(Id),
    TargetGroupId int NOT NULL REFERENCES TargetGroup(Id)
);
GO

-- '/' and the slugs from the top node down to this one, joined by '/'.
CREATE FUNCTION dbo.CreateUriForNode(@NodeId int)
RETURNS nvarchar(200)
AS
BEGIN
    DECLARE @Uri nvarchar(200);
    WITH NodePath AS (
        SELECT Id, ParentNodeId, CAST(Slug AS nvarchar(200)) AS Path
        FROM [Node]
        WHERE Id = @NodeId
        UNION ALL
        SELECT p.Id, p.ParentNodeId, CAST(CONCAT(p.Slug, '/', np.Path) AS nvarchar(200))
        FROM [Node] p
        INNER JOIN NodePath np ON np.ParentNodeId = p.Id
    )
    SELECT @Uri = CONCAT('/', Path) FROM NodePath WHERE ParentNodeId IS NULL;
    RETURN @Uri;
END
GO
