using System.Data.Entity;

namespace ERP.Database
{
    public class DatabaseContainer : DbContext
    {
        // The tables already exist in the customer's database: code first only maps them.
        static DatabaseContainer() => System.Data.Entity.Database.SetInitializer<DatabaseContainer>(null);

        public DatabaseContainer(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        public DbSet<Setting> Settings { get; set; }
    }
}
