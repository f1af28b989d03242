CREATE TABLE [Catalog] (ID INTEGER PRIMARY KEY, SetNameID INTEGER, FileName TEXT, StoreName TEXT, Comment TEXT, LastWrite TEXT, PluginName TEXT, DepFolder TEXT, BackupStamp TEXT, BasePatchName TEXT, PatchCount INTEGER, BaseRes INTEGER, PatchType INTEGER, TargetFile TEXT, SubFolder TEXT, PrepSize INTEGER, EncryptMethod INTEGER, PrepResult INTEGER, TrfResult INTEGER);
CREATE TABLE Patch (FileName TEXT, SetNameID INTEGER, CatalogID INTEGER, BasePatchName TEXT, PatchCount INTEGER);
CREATE TABLE GlobalFilters (Pattern TEXT);
