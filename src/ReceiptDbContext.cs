using System.Data.Entity;

using AlveLix;

public class ReceiptDbContext : DbContext
{
    static ReceiptDbContext()
    {
        // A null initializer stops Entity Framework from creating or migrating the database, so
        // the tables must already exist.
        Database.SetInitializer<ReceiptDbContext>(null);
    }

    public ReceiptDbContext() : base("name=AlveLix") { }

    public DbSet<SMSMsg> SMSMsgs { get; set; }
    public DbSet<SystemData> SystemDatas { get; set; }

    protected override void OnModelCreating(DbModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SMSMsg>().ToTable("SMSMsg");
        modelBuilder.Entity<SystemData>().ToTable("SystemData").HasKey(s => s.DB_Serial);
    }

    public void SaveChannel(string channel)
    {
        // No WHERE clause, so every SystemData row receives the channel. LoadStoredTimetoken reads
        // only the first row.
        this.Database.ExecuteSqlCommand("UPDATE SystemData SET PNChannelSMSReceipt = @p0", channel);
    }

    public void SaveDeliveryReceiptTimeToken(string timetoken)
    {
        // Like SaveChannel, this updates every SystemData row. @p0 is bound positionally to
        // timetoken.
        this.Database.ExecuteSqlCommand("UPDATE SystemData SET PNDeliveryReceiptTimeToken = @p0", timetoken);
    }
}
