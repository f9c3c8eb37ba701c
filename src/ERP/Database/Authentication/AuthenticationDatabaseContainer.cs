using System.Data.Entity;

namespace ERP.Database.Authentication
{
    public class AuthenticationDatabaseContainer : DbContext
    {
        // The tables already exist in the customer's database: code first only maps them.
        static AuthenticationDatabaseContainer() => System.Data.Entity.Database.SetInitializer<AuthenticationDatabaseContainer>(null);

        public AuthenticationDatabaseContainer() : base("name=" + nameof(AuthenticationDatabaseContainer))
        {
        }

        public AuthenticationDatabaseContainer(string connectionString) : base(connectionString)
        {
        }

        public DbSet<Database> Databases { get; set; }
    }
}
