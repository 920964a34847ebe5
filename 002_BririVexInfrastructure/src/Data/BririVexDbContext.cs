/*
 * Maps the ERP's domain entities onto a relational database through Entity Framework Core.
 * ConfigureConventions sets default precision and length for every decimal and string property.
 * OnModelCreating then adds owned address and bank types, one-to-many links, indexes and longer
 * column limits entity by entity. Its final loop gives every non-owned type derived from Entity a
 * query filter that hides soft-deleted rows and, for company-scoped types, rows of other
 * companies. It also marks each such type's Id as never generated by the database. The company in
 * that filter comes from the request context handed to the constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Organization;
using BririVex.Domain.Parties;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Sales;
using BririVex.Domain.Security;
using BririVex.Domain.Accounting;
using BririVex.Domain.Sync;

namespace BririVex.Infrastructure.Data;

/// <summary>Entity Framework Core context for the BririVex ERP data model.</summary>
public class BririVexDbContext : DbContext
{
    /// <summary>
    /// Read by the company query filter at query time, through this context instance, so each
    /// context filters by its own request's company.
    /// </summary>
    private readonly IRequestContext _ctx;

    /// <summary>Entity Framework Core context for the BririVex ERP data model.</summary>
    public BririVexDbContext(DbContextOptions<BririVexDbContext> options, IRequestContext ctx)
        : base(options)
    {
        _ctx = ctx;
    }

    public bool ApplyingRemoteChanges { get; set; }

    public bool RelogRemoteChanges { get; set; }

    // --- Organization & parties ---
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<Node> Nodes => Set<Node>();

    // --- Security ---
    public DbSet<AppUser> Users => Set<AppUser>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<DocumentSeries> DocumentSeries => Set<DocumentSeries>();
    public DbSet<Lookup> Lookups => Set<Lookup>();

    // --- Catalog ---
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<TaxRate> TaxRates => Set<TaxRate>();
    public DbSet<Item> Items => Set<Item>();
    public DbSet<ItemBarcode> ItemBarcodes => Set<ItemBarcode>();
    public DbSet<ItemPriceTier> ItemPriceTiers => Set<ItemPriceTier>();
    public DbSet<ItemUnitConversion> ItemUnitConversions => Set<ItemUnitConversion>();
    public DbSet<Batch> Batches => Set<Batch>();
    public DbSet<BillOfMaterial> BillOfMaterials => Set<BillOfMaterial>();
    public DbSet<Scheme> Schemes => Set<Scheme>();
    public DbSet<LabelTemplate> LabelTemplates => Set<LabelTemplate>();

    // --- Parties (more) ---
    public DbSet<Party> Parties => Set<Party>();
    public DbSet<LoyaltyTransaction> LoyaltyTransactions => Set<LoyaltyTransaction>();
    public DbSet<Employee> Employees => Set<Employee>();

    // --- Sales ---
    public DbSet<SalesDocument> SalesDocuments => Set<SalesDocument>();
    public DbSet<SalesLine> SalesLines => Set<SalesLine>();
    public DbSet<Tender> Tenders => Set<Tender>();
    public DbSet<CashSession> CashSessions => Set<CashSession>();
    public DbSet<QuotationTerms> QuotationTerms => Set<QuotationTerms>();

    // --- Purchasing ---
    public DbSet<PurchaseDocument> PurchaseDocuments => Set<PurchaseDocument>();
    public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();

    // --- Inventory ---
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<StockBalance> StockBalances => Set<StockBalance>();
    public DbSet<StockAdjustment> StockAdjustments => Set<StockAdjustment>();
    public DbSet<StockAdjustmentLine> StockAdjustmentLines => Set<StockAdjustmentLine>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<StoreDocument> StoreDocuments => Set<StoreDocument>();
    public DbSet<StoreDocumentLine> StoreDocumentLines => Set<StoreDocumentLine>();
    public DbSet<ProductionEntry> ProductionEntries => Set<ProductionEntry>();
    public DbSet<ProductionLine> ProductionLines => Set<ProductionLine>();
    public DbSet<RepackEntry> RepackEntries => Set<RepackEntry>();
    public DbSet<RepackLine> RepackLines => Set<RepackLine>();

    // --- Accounting ---
    public DbSet<AccountGroup> AccountGroups => Set<AccountGroup>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Voucher> Vouchers => Set<Voucher>();
    public DbSet<VoucherEntry> VoucherEntries => Set<VoucherEntry>();
    public DbSet<OpenBill> OpenBills => Set<OpenBill>();
    public DbSet<BillAllocation> BillAllocations => Set<BillAllocation>();

    // --- Sync ---
    public DbSet<ChangeLogEntry> ChangeLog => Set<ChangeLogEntry>();
    public DbSet<SyncState> SyncStates => Set<SyncState>();
    public DbSet<LicenceRecord> LicenceRecords => Set<LicenceRecord>();
    public DbSet<LicenceDevice> LicenceDevices => Set<LicenceDevice>();

    // --- Sync: applied-change registry + conflicts ---
    public DbSet<AppliedChange> AppliedChanges => Set<AppliedChange>();
    public DbSet<SyncConflict> SyncConflicts => Set<SyncConflict>();

    /// <summary>
    /// Exposes the same request context to other code in this assembly.
    /// </summary>
    internal IRequestContext RequestContext => _ctx;

    /// <summary>
    /// Decimal precision: every <c>decimal</c> property defaults to decimal(18,4) — unless
    /// overridden by an explicit <c>HasColumnType</c>/<c>HasPrecision</c> — without
    /// annotating each one individually.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        // Eighteen digits in total with four after the point leaves fourteen digits before it, so
        // amounts must stay below 10^14 in magnitude. A value with more than four decimals keeps
        // only four.
        b.Properties<decimal>().HavePrecision(18, 4);
        // Strings default to 400 characters; longer fields override this explicitly below.
        b.Properties<string>().HaveMaxLength(400);
    }

    /// <summary>
    /// The configuration runs in groups by domain area. The soft-delete and company filter loop
    /// runs last, so it covers every entity type registered above it.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder mb)
    {
        // --- Owned value objects ---
        mb.Entity<Company>(e =>
        {
            // Owned types get no table of their own by default, so Address and Bank are stored as
            // extra columns in the owner's row.
            e.OwnsOne(x => x.Address);
            e.OwnsOne(x => x.Bank);
            // Raises the 400-character string default set in ConfigureConventions.
            e.Property(x => x.InvoiceTerms).HasMaxLength(4000);
        });
        mb.Entity<Branch>(e => e.OwnsOne(x => x.Address));
        mb.Entity<Party>(e =>
        {
            e.OwnsOne(x => x.Address);
            e.OwnsOne(x => x.Bank);
            e.HasIndex(x => new { x.CompanyId, x.Mobile }); // enables server-side mobile suggest/search
            // Unique code per company.
            e.HasIndex(x => new { x.CompanyId, x.Code }).IsUnique();
            // Covers queries that filter a company's parties by Type and then search or sort by
            // Name.
            e.HasIndex(x => new { x.CompanyId, x.Type, x.Name });
        });
        mb.Entity<Employee>(e =>
        {
            e.OwnsOne(x => x.Address);
            e.OwnsOne(x => x.Bank);
        });
        mb.Entity<AppUser>(e =>
        {
            // User names are unique only within a company. BranchIds is stored as one comma-joined
            // string, so a list of two Guids becomes "g1,g2". RemoveEmptyEntries turns an empty
            // string back into an empty list. The ValueComparer compares element by element in
            // order and snapshots a copy, so EF detects changes made to the list in place.
            e.HasIndex(x => new { x.CompanyId, x.UserName }).IsUnique();
            // Serialize BranchIds as CSV text; store raw Guid-formatted tokens.
            e.Property(x => x.BranchIds).HasConversion(
                v => string.Join(',', v), v => v.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList(),
                new ValueComparer<List<Guid>>(
                    (a, c) => a.SequenceEqual(c),
                    v => v.Aggregate(0, (h, g) => HashCode.Combine(h, g)),
                    v => v.ToList()));
        });
        // Permissions hang off their role by RoleId with no navigation back to the role.
        mb.Entity<Role>()
            .HasMany(x => x.Permissions).WithOne().HasForeignKey(x => x.RoleId);
        // Allows at most one permission row per screen within a role.
        mb.Entity<RolePermission>()
            .HasIndex(x => new { x.RoleId, x.Screen }).IsUnique();

        // Allows one value per key for each company, branch and node combination.
        mb.Entity<Setting>().HasIndex(x => new { x.CompanyId, x.BranchId, x.NodeId, x.Key }).IsUnique();
        mb.Entity<Setting>().Property(x => x.Value).HasMaxLength(4000);
        mb.Entity<LabelTemplate>().Property(x => x.Body).HasMaxLength(8000);
        // Supports reading a company's audit trail by time range.
        mb.Entity<AuditLog>().HasIndex(x => new { x.CompanyId, x.AtUtc });

        // --- Catalog ---
        mb.Entity<Item>(e =>
        {
            // A plain non-unique index here.
            e.HasIndex(x => new { x.CompanyId, x.Code });
            e.HasIndex(x => new { x.CompanyId, x.Name });
            // Supports looking up items by ScalePlu within a company.
            e.HasIndex(x => new { x.CompanyId, x.ScalePlu });
            e.HasMany(x => x.Barcodes).WithOne().HasForeignKey(x => x.ItemId);
            e.HasMany(x => x.PriceTiers).WithOne().HasForeignKey(x => x.ItemId);
            e.HasMany(x => x.UnitConversions).WithOne().HasForeignKey(x => x.ItemId);
        });
        // Indexed on the barcode alone, without the company and without uniqueness, so one barcode
        // may match several rows.
        mb.Entity<ItemBarcode>().HasIndex(x => x.Barcode);
        mb.Entity<Batch>().HasIndex(x => new { x.CompanyId, x.LotBarcode });
        // Supports listing an item's batches in expiry order.
        mb.Entity<Batch>().HasIndex(x => new { x.ItemId, x.ExpiryDate });
        mb.Entity<Scheme>().Property(x => x.RulesJson).HasMaxLength(8000);

        // --- Sales ---
        mb.Entity<SalesDocument>(e =>
        {
            e.OwnsOne(x => x.Freight);
            e.OwnsOne(x => x.Loading);
            // Numbers must be unique only per company, branch and document kind. The same number
            // can therefore appear in another branch or for another kind.
            e.HasIndex(x => new { x.CompanyId, x.BranchId, x.Kind, x.Number }).IsUnique();
            e.HasIndex(x => new { x.CompanyId, x.Date });
            e.HasIndex(x => x.CustomerId);
            e.HasIndex(x => new { x.CompanyId, x.BranchId, x.Kind, x.Date });
            e.HasIndex(x => x.ReferenceDocumentId);
            // Lines and tenders both point back to their sales document through DocumentId.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId);
            e.HasMany(x => x.Tenders).WithOne().HasForeignKey(x => x.DocumentId);
        });
        mb.Entity<SalesLine>().HasIndex(x => x.ItemId);
        mb.Entity<CashSession>().Property(x => x.DenominationsJson).HasMaxLength(2000);
        mb.Entity<CashSession>().HasIndex(x => new { x.CompanyId, x.BranchId, x.OpenedAtUtc });

        // --- Purchasing ---
        mb.Entity<PurchaseDocument>(e =>
        {
            // Follows the same numbering uniqueness rule as sales documents.
            e.HasIndex(x => new { x.CompanyId, x.BranchId, x.Kind, x.Number }).IsUnique();
            // Not unique, so the database itself does not reject a repeated supplier invoice
            // number. The index only makes looking one up fast.
            e.HasIndex(x => new { x.CompanyId, x.SupplierId, x.Kind, x.SupplierInvoiceNo });
            e.HasIndex(x => new { x.CompanyId, x.BranchId, x.Kind, x.Date });
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId);
        });
        mb.Entity<PurchaseLine>().HasIndex(x => x.ItemId);
        mb.Entity<PurchaseLine>().Property(x => x.PriceTiersJson).HasMaxLength(4000);

        // --- Inventory ---
        mb.Entity<StockMovement>().HasIndex(x => new { x.CompanyId, x.BranchId, x.ItemId, x.Date });
        // Finds all movements created by one source document.
        mb.Entity<StockMovement>().HasIndex(x => x.DocumentId);
        mb.Entity<StockMovement>().HasIndex(x => new { x.CompanyId, x.BranchId, x.Date }); // stock-book range/export scans
        mb.Entity<StockBalance>(e =>
        {
            // The composite key allows exactly one balance row per item per branch per company.
            e.HasKey(x => new { x.CompanyId, x.BranchId, x.ItemId });
            // Lets a one-item-at-all-branches query avoid scanning/paging the whole table.
            e.HasIndex(x => new { x.BranchId, x.ItemId });
        });
        mb.Entity<StockAdjustment>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId);
        mb.Entity<StockAdjustment>().HasIndex(x => new { x.CompanyId, x.BranchId, x.Date });
        // int.MaxValue lifts the 400-character default so a transfer's lines can be stored as one
        // JSON value of any size.
        mb.Entity<StockTransfer>().Property(x => x.LinesJson).HasMaxLength(int.MaxValue);
        mb.Entity<StoreDocument>(e =>
        {
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId);
            e.HasIndex(x => new { x.CompanyId, x.BranchId, x.Kind, x.Date });
        });
        mb.Entity<ProductionEntry>(e =>
        {
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId);
            e.HasIndex(x => new { x.CompanyId, x.BranchId, x.Date });
        });
        mb.Entity<RepackEntry>(e =>
        {
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId);
            e.HasIndex(x => new { x.CompanyId, x.BranchId, x.Date });
            // Supports finding repack entries by the bulk item they draw from.
            e.HasIndex(x => x.BulkItemId);
        });
        mb.Entity<RepackLine>().HasIndex(x => x.ItemId);

        // --- Accounting ---
        mb.Entity<Account>().HasIndex(x => new { x.CompanyId, x.System });
        mb.Entity<Voucher>(e =>
        {
            e.HasIndex(x => new { x.CompanyId, x.Date });
            e.HasIndex(x => new { x.CompanyId, x.BranchId, x.Type, x.Date });
            e.HasIndex(x => x.SourceDocumentId);
            // Voucher entries point back to their voucher through VoucherId.
            e.HasMany(x => x.Entries).WithOne().HasForeignKey(x => x.VoucherId);
        });
        mb.Entity<VoucherEntry>().HasIndex(x => x.AccountId);
        mb.Entity<OpenBill>().HasIndex(x => new { x.CompanyId, x.PartyId });
        // Finds open bills raised by one document.
        mb.Entity<OpenBill>().HasIndex(x => x.DocumentId);

        // --- Lookups (sales rep, transport, ...) ---
        mb.Entity<Lookup>().HasIndex(x => new { x.CompanyId, x.Group, x.Name });
        // --- Sync ---
        mb.Entity<Account>().HasIndex(x => new { x.CompanyId, x.Name });
        mb.Entity<ChangeLogEntry>(e =>
        {
            // The unique ChangeId means the same change can be written to the log only once.
            e.HasIndex(x => x.ChangeId).IsUnique();
            // Supports reading the log in server sequence order.
            e.HasIndex(x => x.ServerSeq);
            // Per-company lookup of change-log entries.
            e.HasIndex(x => new { x.CompanyId, x.Id });
            // A payload holds a full serialized change, so it is not capped at 400 characters.
            e.Property(x => x.Payload).HasMaxLength(int.MaxValue);
        });
        // Keying on ChangeId means recording an already-applied change fails on the primary key.
        mb.Entity<AppliedChange>().HasKey(x => x.ChangeId);
        mb.Entity<SyncConflict>().Property(x => x.IncomingPayload).HasMaxLength(int.MaxValue);

        // --- Licence gate ---
        mb.Entity<LicenceDevice>(e =>
        {
            // Each device id can be registered only once, and it is limited to 80 characters.
            e.HasIndex(x => x.DeviceId).IsUnique();
            e.Property(x => x.DeviceId).HasMaxLength(80);
            e.Property(x => x.Name).HasMaxLength(80);
            e.Property(x => x.UserAgent).HasMaxLength(300);
        });
        // Raises the default limit so a licence key up to 2000 characters fits.
        mb.Entity<LicenceRecord>().Property(x => x.LicenceKey).HasMaxLength(2000);
        // --- Global query filters: soft delete + Company ---
        foreach (var t in mb.Model.GetEntityTypes()
                     .Where(t => typeof(Entity).IsAssignableFrom(t.ClrType) && !t.IsOwned()))
        {
            // Builds a lambda e => !e.IsDeleted for each entity type, using the IsDeleted property
            // that Entity is expected to carry. Owned types are skipped and filtered only through
            // their owner.
            var p = System.Linq.Expressions.Expression.Parameter(t.ClrType, "e");
            System.Linq.Expressions.Expression body =
                System.Linq.Expressions.Expression.Not(System.Linq.Expressions.Expression.Property(p, "IsDeleted"));
            // For company-scoped types the filter becomes !e.IsDeleted && (ctx.CompanyId == null
            // || (Guid?)e.CompanyId == ctx.CompanyId). With the request company A, a live row of
            // company B is hidden. With no resolved company, every non-deleted row is visible.
            if (typeof(ICompanyScoped).IsAssignableFrom(t.ClrType))
            {
                // When the tenant can't be resolved, treat the tenant as unset rather than
                // filtering on a null GUID — which matches *nothing*.
                var ctxCompany = System.Linq.Expressions.Expression.Property(
                    System.Linq.Expressions.Expression.Field(
                        System.Linq.Expressions.Expression.Constant(this), nameof(_ctx)), "CompanyId");
                // Compare CompanyId as Guid? so a nullable tenant (Party) works too.
                var entityCompany = System.Linq.Expressions.Expression.Convert(
                    System.Linq.Expressions.Expression.Property(p, "CompanyId"), typeof(Guid?));
                // OrElse places the null test first, so a missing request company matches every
                // row rather than none.
                body = System.Linq.Expressions.Expression.AndAlso(body,
                    System.Linq.Expressions.Expression.OrElse(
                        System.Linq.Expressions.Expression.Equal(ctxCompany,
                            System.Linq.Expressions.Expression.Constant(null, typeof(Guid?))),
                        System.Linq.Expressions.Expression.Equal(entityCompany, ctxCompany)));
            }
            // Queries on this type apply the filter automatically unless they opt out with
            // IgnoreQueryFilters.
            mb.Entity(t.ClrType).HasQueryFilter(System.Linq.Expressions.Expression.Lambda(body, p));
            // Ids are assigned by the application, never generated by the database.
            mb.Entity(t.ClrType).Property("Id").ValueGeneratedNever();
        }
    }
}
