namespace ZallaDor.Clonet.DomainClasses
{
    using System.Data.Entity;

    /// <summary>
    /// The transmission history; the connection string "ClonetContext" comes from the program's configuration,
    /// and the tables from the schema file that ships with the service (no initializer).
    /// </summary>
    public class ClonetContext : DbContext
    {
        static ClonetContext()
        {
            Database.SetInitializer<ClonetContext>(null);
        }

        public ClonetContext() : base("name=ClonetContext")
        {
        }

        public DbSet<Transmission> Transmissions { get; set; }
    }
}
