-- The backup catalog (backup.mdb) as the restore side reads it: the tables and the columns its
-- queries use, and the FullCatalog view they search. Dates are stored as 'yyyy-MM-dd HH:mm:ss'.
-- The [Delete] mark column is added by the restore side itself when the first file is ticked.
CREATE TABLE SetNames (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Name TEXT NOT NULL,
  SQLInstance TEXT,
  SQLUser TEXT,
  SQLPass TEXT
);

CREATE TABLE LongPaths (
  PathID INTEGER PRIMARY KEY AUTOINCREMENT,
  LongPath TEXT NOT NULL
);

CREATE TABLE Catalog (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  DateStamp DATETIME NOT NULL,
  SetNameID INTEGER NOT NULL REFERENCES SetNames(ID),
  Filename TEXT,
  Extension TEXT NOT NULL,
  File TEXT,
  LongPathID INTEGER REFERENCES LongPaths(PathID),
  Attributes TEXT NOT NULL,
  StoreMethod INTEGER,
  StoreName TEXT,
  SubFolder TEXT,
  EncryptMethod INTEGER,
  OrigSize DOUBLE,
  PrepSize DOUBLE,
  Status INTEGER NOT NULL,
  Restore INTEGER DEFAULT 0,
  TrfResult INTEGER,
  PrepResult INTEGER,
  Patch INTEGER DEFAULT 0,
  PatchName TEXT,
  FullPFolder TEXT,
  DependentFolder TEXT,
  Plugin TEXT,
  ModifiedDate DATETIME,
  BackupLocation TEXT
);

CREATE TABLE Patch (
  CatalogID INTEGER NOT NULL REFERENCES Catalog(ID),
  FileName TEXT NOT NULL,
  SetNameID INTEGER NOT NULL,
  BasePatchName TEXT NOT NULL,
  PatchStatus INTEGER DEFAULT 0
);

CREATE TABLE BackupAudit (
  SetNameID INTEGER REFERENCES SetNames(ID),
  DateStamp DATETIME NOT NULL
);

CREATE TABLE Preferences (
  FTPLogin TEXT,
  FTPPassword TEXT,
  ServerURL TEXT,
  FTPPort TEXT,
  Authentication TEXT,
  TempPath TEXT,
  PatchRefPath TEXT
);

CREATE VIEW FullCatalog AS
  SELECT Catalog.*,
         CASE WHEN LongPaths.LongPath IS NULL THEN Catalog.Filename ELSE LongPaths.LongPath END AS OrigName,
         SetNames.Name AS SetName
  FROM Catalog
  INNER JOIN SetNames ON SetNames.ID = Catalog.SetNameID
  LEFT JOIN LongPaths ON LongPaths.PathID = Catalog.LongPathID;
