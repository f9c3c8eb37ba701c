namespace ERP.Database.Authentication
{
    public class Database
    {
        public int Id { get; set; }
        public string CatalogName { get; set; }
        public string Version { get; set; }
        public bool isDeleted { get; set; }
        public int DatabaseTypeId { get; set; }
        public DatabaseType DatabaseType { get; set; }
    }

    public class DatabaseType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        // The name of the folder that holds this type's scripts in a SqlUpdates version folder.
        public string DatabaseContainer { get; set; }
    }
}
