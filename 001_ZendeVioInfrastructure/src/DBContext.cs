/*
 * Defines the Entity Framework Core context that the infrastructure layer uses to reach the
 * database. Each DbSet property below registers one entity type from ZendeVio.Core.Entities in the
 * model and exposes it for LINQ queries and change-tracked saves. The options constructor is the
 * one the Dependencies registration uses: it hands in Npgsql options built from the configured
 * connection string and creates one instance per scope. No Fluent API mapping is added, so table,
 * key and relationship shapes come from EF Core's conventions and from any annotations on the
 * entity types.
 */
using ZendeVio.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace ZendeVio.Infrastructure
{
    /// <summary>
    /// The class is not sealed and every set is virtual, so a subclass or test double can replace
    /// individual sets.
    /// </summary>
    public class DBContext : DbContext
    {
        /// <summary>
        /// Builds a context with no options, and the class overrides no OnConfiguring, so an
        /// instance made here has no database provider and EF Core throws as soon as it is queried
        /// or saved.
        /// </summary>
        public DBContext()
        {
        }

        /// <summary>
        /// Receives the options registered by AddDbContext in Dependencies (provider, connection
        /// string) and passes them to DbContext; dependency injection can use this constructor
        /// because its only parameter is registered.
        /// </summary>
        public DBContext(DbContextOptions<DBContext> options)
            : base(options)
        {
        }
        /// <summary>
        /// Each set has a public setter because DbContext fills every DbSet property when the
        /// context is constructed; by convention the property name is also the default table name,
        /// so the Cart set maps to a table named Cart unless the Cart type says otherwise.
        /// </summary>
        public virtual DbSet<Advertisement> Advertisement { get; set; }
        public virtual DbSet<Cart> Cart { get; set; }
        public virtual DbSet<ExceptionLog> ExceptionLog { get; set; }
        public virtual DbSet<FixPage> FixPage { get; set; }
        public virtual DbSet<Freight> Freight { get; set; }
        public virtual DbSet<FreightArea> FreightArea { get; set; }
        public virtual DbSet<FreightType> FreightType { get; set; }
        public virtual DbSet<GroupAuth> GroupAuth { get; set; }
        public virtual DbSet<GroupMain> GroupMain { get; set; }
        public virtual DbSet<Market> Market { get; set; }
        public virtual DbSet<MarketFreight> MarketFreight { get; set; }
        public virtual DbSet<MarketProductPrice> MarketProductPrice { get; set; }
        public virtual DbSet<Member> Member { get; set; }
        public virtual DbSet<MemberAuth> MemberAuth { get; set; }
        public virtual DbSet<MemberGroup> MemberGroup { get; set; }
        public virtual DbSet<News> News { get; set; }
        public virtual DbSet<NotifyLog> NotifyLog { get; set; }
        public virtual DbSet<OemCharge> OemCharge { get; set; }
        public virtual DbSet<OemFreight> OemFreight { get; set; }
        public virtual DbSet<OemFreightArea> OemFreightArea { get; set; }
        public virtual DbSet<OemFreightType> OemFreightType { get; set; }
        public virtual DbSet<OemOrderAddress> OemOrderAddress { get; set; }
        public virtual DbSet<OemOrderDetail> OemOrderDetail { get; set; }
        public virtual DbSet<OemOrderDetailStock> OemOrderDetailStock { get; set; }
        public virtual DbSet<OemOrderMain> OemOrderMain { get; set; }
        public virtual DbSet<OemProductCategory> OemProductCategory { get; set; }
        public virtual DbSet<OemProductMain> OemProductMain { get; set; }
        public virtual DbSet<OemStock> OemStock { get; set; }
        public virtual DbSet<OemStockEventLog> OemStockEventLog { get; set; }
        public virtual DbSet<OemStockLog> OemStockLog { get; set; }
        public virtual DbSet<OemStockRepairing> OemStockRepairing { get; set; }
        public virtual DbSet<OrderAddress> OrderAddress { get; set; }
        public virtual DbSet<OrderContract> OrderContract { get; set; }
        public virtual DbSet<OrderDetail> OrderDetail { get; set; }
        public virtual DbSet<OrderDetailStock> OrderDetailStock { get; set; }
        public virtual DbSet<OrderMain> OrderMain { get; set; }
        public virtual DbSet<OrderOther> OrderOther { get; set; }
        public virtual DbSet<OrderPaymentRecord> OrderPaymentRecord { get; set; }
        public virtual DbSet<OrderReceipt> OrderReceipt { get; set; }
        public virtual DbSet<PackingDetail> PackingDetail { get; set; }
        public virtual DbSet<PackingMain> PackingMain { get; set; }
        public virtual DbSet<PostCode> PostCode { get; set; }
        public virtual DbSet<ProductAttributes> ProductAttributes { get; set; }
        public virtual DbSet<ProductCategory> ProductCategory { get; set; }
        public virtual DbSet<ProductMain> ProductMain { get; set; }
        public virtual DbSet<ProductRanking> ProductRanking { get; set; }
        public virtual DbSet<ProductRelation> ProductRelation { get; set; }
        public virtual DbSet<RecycleDetail> RecycleDetail { get; set; }
        public virtual DbSet<RecycleDetailStock> RecycleDetailStock { get; set; }
        public virtual DbSet<RecycleMain> RecycleMain { get; set; }
        public virtual DbSet<RentToSale> RentToSale { get; set; }
        public virtual DbSet<SaleOrderAddress> SaleOrderAddress { get; set; }
        public virtual DbSet<SaleOrderDetail> SaleOrderDetail { get; set; }
        public virtual DbSet<SaleOrderDetailStock> SaleOrderDetailStock { get; set; }
        public virtual DbSet<SaleOrderMain> SaleOrderMain { get; set; }
        public virtual DbSet<Sequence> Sequence { get; set; }
        public virtual DbSet<Stock> Stock { get; set; }
        public virtual DbSet<StockLog> StockLog { get; set; }
        public virtual DbSet<StockRepairing> StockRepairing { get; set; }
        public virtual DbSet<Store> Store { get; set; }
        public virtual DbSet<StoreFreight> StoreFreight { get; set; }
        public virtual DbSet<StoreProductPrice> StoreProductPrice { get; set; }
        public virtual DbSet<SysConfig> SysConfig { get; set; }
        public virtual DbSet<SysMenu> SysMenu { get; set; }
        public virtual DbSet<TransferDetail> TransferDetail { get; set; }
        public virtual DbSet<TransferMain> TransferMain { get; set; }
        public virtual DbSet<User> User { get; set; }
        public virtual DbSet<UserStoreChangeLog> UserStoreChangeLog { get; set; }
        /// <summary>
        /// The sets from here through VUserOrderReport are registered the same way as the rest; EF
        /// Core needs each to have a key found by convention or annotation, or to be marked keyless
        /// on its type, or model building throws on first use of the context.
        /// </summary>
        public virtual DbSet<VOemStockEventReport> VOemStockEventReport { get; set; }
        public virtual DbSet<VOemStockRepairingReport> VOemStockRepairingReport { get; set; }
        public virtual DbSet<VOperatingRentalReport> VOperatingRentalReport { get; set; }
        public virtual DbSet<VOrderDetailWithStock> VOrderDetailWithStock { get; set; }
        public virtual DbSet<VOrderOtherReport> VOrderOtherReport { get; set; }
        public virtual DbSet<VOrderRentalReport> VOrderRentalReport { get; set; }
        public virtual DbSet<VPendingStock> VPendingStock { get; set; }
        public virtual DbSet<VRecycleMainList> VRecycleMainList { get; set; }
        public virtual DbSet<VRecycleQcList> VRecycleQcList { get; set; }
        public virtual DbSet<VSaleOrdersReport> VSaleOrdersReport { get; set; }
        public virtual DbSet<VShipMainList> VShipMainList { get; set; }
        public virtual DbSet<VStoreRentalReport> VStoreRentalReport { get; set; }
        public virtual DbSet<VStoreRepairingReport> VStoreRepairingReport { get; set; }
        public virtual DbSet<VStoreTransferReport> VStoreTransferReport { get; set; }
        public virtual DbSet<VUserOrderReport> VUserOrderReport { get; set; }
        /// <summary>
        /// Property order has no effect on the model, so these three sets can sit after the report
        /// sets without changing any mapping.
        /// </summary>
        public virtual DbSet<FloorFee> FloorFee { get; set; }
        public virtual DbSet<MarketFloorFee> MarketFloorFee { get; set; }
        public virtual DbSet<StoreFloorFee> StoreFloorFee { get; set; }

        /// <summary>
        /// Left empty and without a call to base.OnModelCreating; DbContext's own implementation
        /// does nothing, so nothing is lost, and any key, relationship or column mapping the
        /// conventions cannot infer would have to be added here.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
        }
    }
}
