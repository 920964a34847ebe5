/*
 * Copies one legacy company, identified by a numeric table suffix, into the BririVex context, and can
 * also list the suffixes found on a server. Reads go through a read-only SQL connection and are
 * loaded whole into DataTables before any rows are mapped. ImportAsync runs two optional phases:
 * items (with units, taxes, categories, lookups, price tiers and opening stock) and then parties
 * (with accounts and opening bills). Each phase loads the existing BririVex rows first, so new
 * entities are matched and reused within the same run, and ends with one SaveChangesAsync. S, D,
 * Mobile and NormUnit turn loose legacy column values into typed, normalised values.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Inventory;
using BririVex.Domain.Parties;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Reads a legacy (SQL Server) company and writes it into BririVex for the
/// destination company/branch. Migration is read-only on the source.
///
/// Legacy tables are suffixed by the legacy company id (e.g. Item_Master_&lt;id&gt;).
/// Party codes that already exist in BririVex are replaced by generated C/S codes.
/// </summary>
public sealed class LegacyImportService
{
    private readonly BririVexDbContext db;
    public LegacyImportService(BririVexDbContext db) => this.db = db;

    static SqlConnection Open(string cs)
    {
        // Every connection is opened with ApplicationIntent.ReadOnly and a 15 second connect
        // timeout; the caller owns the returned open connection and disposes it.
        var b = new SqlConnectionStringBuilder(cs) { ApplicationIntent = ApplicationIntent.ReadOnly, ConnectTimeout = 15 };
        var c = new SqlConnection(b.ConnectionString);
        c.Open();
        return c;
    }

    /// <summary>
    /// Reads the whole result into a DataTable, so later code can index rows and columns freely;
    /// each command may run for up to 120 seconds.
    /// </summary>
    static async Task<DataTable> Query(SqlConnection c, string sql)
    {
        await using var cmd = new SqlCommand(sql, c) { CommandTimeout = 120 };
        await using var r = await cmd.ExecuteReaderAsync();
        var t = new DataTable();
        t.Load(r);
        return t;
    }

    /// <summary>
    /// The suffix is concatenated straight into SQL text, so only 1 to 6 digits are accepted; for
    /// example "12" passes, while "12a" and "" fail.
    /// </summary>
    static bool ValidSuffix(string s) => s.Length > 0 && s.Length <= 6 && s.All(char.IsDigit);

    public async Task<List<LegacyCompany>> FindCompaniesAsync(string connectionString)
    {
        await using var c = Open(connectionString);
        // The brackets make the underscores literal in LIKE, so only names that start with
        // Item_Master_ are matched.
        var tables = await Query(c, "select name from sys.tables where name like 'Item[_]Master[_]%'");
        var found = new List<LegacyCompany>();
        foreach (DataRow row in tables.Rows)
        {
            var name = (string)row[0];
            var suffix = name["Item_Master_".Length..];
            // Tables whose remainder is not a plain digit suffix are ignored and never reach the
            // SQL built below.
            if (!ValidSuffix(suffix)) continue;
            var items = Convert.ToInt32((await Query(c, "select count(*) from Item_Master_" + suffix)).Rows[0][0]);
            var cust = 0;
            var sup = 0;
            // A company whose Ledger_Master table is missing or different still gets listed, with
            // 0 customers and 0 suppliers.
            try
            {
                var groups = await Query(c,
                    "select Group_ID, count(*) from Ledger_Master_" + suffix +
                    " where Ledger_Type='L' and Group_ID in (1,2) group by Group_ID");
                foreach (DataRow g in groups.Rows)
                {
                    // Group 1 counts as customers; the only other group the query returns is 2,
                    // which counts as suppliers.
                    if (Convert.ToInt32(g[0]) == 1) cust = Convert.ToInt32(g[1]);
                    else sup = Convert.ToInt32(g[1]);
                }
            }
            catch (SqlException) { }
            string? cname = null;
            // The name is optional: a missing table, a missing row or a missing Company_Name
            // column all leave it null.
            try
            {
                var companyRows = await Query(c, "select top 1 * from Company_Master where Company_ID = " + suffix);
                if (companyRows.Rows.Count > 0)
                    cname = companyRows.Columns.Contains("Company_Name") ? companyRows.Rows[0]["Company_Name"]?.ToString() : null;
            }
            catch (SqlException) { }
            found.Add(new LegacyCompany(suffix, items, cust, sup, cname));
        }
        return found;
    }

    public async Task<LegacyImportResult> ImportAsync(
        Guid companyId, Guid branchId, LegacyImportOptions o, CancellationToken ct = default)
    {
        // Validation comes first, so a bad suffix never opens a connection or touches the context.
        if (!ValidSuffix(o.Suffix)) throw new ArgumentException("Invalid legacy company id.");
        var res = new LegacyImportResult();
        List<Unit> units;
        List<TaxRate> taxes;
        List<Category> cats;
        List<Lookup> looks;

        await using var c = Open(o.ConnectionString);
        var suffix = o.Suffix;
        var today = DateOnly.FromDateTime(DateTime.Today);

        // Returns the unit whose normalised code matches, or creates one. Blank input becomes
        // "NOS". Uqc is the code itself when it is three characters or fewer, otherwise "OTH". It
        // relies on units being loaded in the items block, which is the only place it is called.
        Unit EnsureUnit(string? uom)
        {
            var code = NormUnit(uom);
            var u = units.FirstOrDefault(x => x.Code == code);
            if (u != null) return u;
            u = new Unit
            {
                CompanyId = companyId,
                Code = code,
                Name = string.IsNullOrWhiteSpace(uom) ? code : uom.Trim(),
                Uqc = code.Length <= 3 ? code : "OTH"
            };
            db.Units.Add(u);
            units.Add(u);
            res.UnitsCreated++;
            return u;
        }

        // Matches only rates with the same GST percent and zero cess, so one created rate per
        // distinct percent is shared by all items; created taxes are not counted in the result.
        TaxRate EnsureTax(decimal gst)
        {
            var t = taxes.FirstOrDefault(x => x.GstPercent == gst && x.CessPercent == 0);
            if (t != null) return t;
            t = new TaxRate { CompanyId = companyId, Name = $"GST {gst:0.##}%", GstPercent = gst };
            db.TaxRates.Add(t);
            taxes.Add(t);
            return t;
        }

        // Category names match case-insensitively after trimming, so "Snacks " and "snacks" share
        // one category; a blank name returns null and leaves the item uncategorised.
        Guid? RefCat(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            var category = cats.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
            if (category == null)
            {
                category = new Category { CompanyId = companyId, Name = name };
                db.Categories.Add(category);
                cats.Add(category);
                res.CategoriesCreated++;
            }
            return category.Id;
        }

        // Lookups are kept apart by group, and a new one gets the next three-digit code in its
        // group; with four brands already present, a new brand gets "005".
        Guid? RefLook(string group, string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            var l = looks.FirstOrDefault(k => k.Group == group && string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
            if (l == null)
            {
                int seq = looks.Count(k => k.Group == group) + 1;
                l = new Lookup { CompanyId = companyId, Group = group, Name = name, Code = seq.ToString("000") };
                db.Lookups.Add(l);
                looks.Add(l);
                res.LookupsCreated++;
            }
            return l.Id;
        }

        if (o.Items)
        {
            // Rows flagged 'G' are excluded, and a null flag counts as 'I', so rows without the
            // flag are imported.
            var items = await Query(c, "select * from Item_Master_" + suffix + " where isnull(Item_or_Group,'I') <> 'G'");
            var legacyIdToItem = new Dictionary<int, Guid>(); // Item_Master.ID → BririVex item; stock rows use these
            units = await db.Units.ToListAsync(ct);
            taxes = await db.TaxRates.ToListAsync(ct);
            cats = await db.Categories.ToListAsync(ct);
            looks = await db.Lookups.ToListAsync(ct);
            // Keyed by code, so codes must already be unique in BririVex or ToDictionaryAsync throws;
            // new items are added here too, so the opening-stock step can look them up later.
            var existingItems = await db.Items.Include(i => i.PriceTiers).ToDictionaryAsync(i => i.Code, ct);

            foreach (DataRow r in items.Rows)
            {
                var code = S(r, "Item_Code") ?? "";
                var name = S(r, "Item_Name") ?? "";
                // Rows without a code or a name are counted as skipped and are never mapped, so
                // their stock is ignored later.
                if (code.Length == 0 || name.Length == 0) { res.ItemsSkipped++; continue; }
                var exists = existingItems.TryGetValue(code, out var item);
                // Existing items left unchanged are still mapped by legacy ID, so they can still
                // receive an opening stock row.
                if (exists && !o.UpdateExisting) { res.ItemsSkipped++; legacyIdToItem[Convert.ToInt32(r["ID"])] = item!.Id; continue; }
                item ??= new Item { CompanyId = companyId, Code = code };
                item.Name = name;
                item.LocalName = S(r, "Item_TamilName");
                item.ShortName = S(r, "Short_Name");
                item.Description = S(r, "Description");
                item.UnitId = EnsureUnit(S(r, "UOM")).Id;
                item.TaxRateId = EnsureTax(D(r, "GST_Per")).Id;
                item.HsnCode = S(r, "HSN_Code");
                item.CategoryId = RefCat(S(r, "Category"));
                item.BrandId = RefLook("brand", S(r, "Brand"));
                item.SizeId = RefLook("size", S(r, "Size"));
                item.ColourId = RefLook("colour", S(r, "Colour"));
                item.StyleId = RefLook("style", S(r, "Model"));
                item.Mrp = D(r, "MRP");
                item.SalePrice = D(r, "Rate");
                item.WholesalePrice = D(r, "Wholesale_Rate");
                item.PurchasePrice = D(r, "Purchase_Rate");
                // Landing cost falls back to the purchase rate when L_Cost is zero, missing or
                // unreadable, so the opening stock value has a cost basis.
                item.LandingCost = D(r, "L_Cost") > 0 ? D(r, "L_Cost") : item.PurchasePrice;
                item.ParcelPrice = D(r, "Parcel_Rate");
                item.LabourCost = D(r, "Labour_Cost");
                item.MinStock = D(r, "Min_Stock");
                item.ReorderLevel = D(r, "Reorder_Level");
                item.StoreLocation = S(r, "Store");
                item.Remarks = S(r, "Remarks");
                // The cast truncates, so a Display_Order of 3.7 becomes 3.
                item.DisplayOrder = (int)D(r, "Display_Order");
                // Expiry tracking is on only for Y, Yes (any case) or 1; any other value, or no
                // value, turns it off.
                item.TrackExpiry = string.Equals(S(r, "isExpiry"), "Y", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(S(r, "isExpiry"), "Yes", StringComparison.OrdinalIgnoreCase)
                    || S(r, "isExpiry") == "1";
                // An item is inactive if either status column marks it, so both must be clear for
                // it to stay active.
                item.IsActive = !string.Equals(S(r, "Item_Status"), "INACTIVE", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(S(r, "Status"), "D", StringComparison.OrdinalIgnoreCase);
                item.PriceIncludesTax = true;

                // Legacy data often stores a discounted Rate above MRP; BririVex billing blocks that.
                if (item.Mrp > 0 && item.SalePrice > item.Mrp)
                {
                    // With the option on, the item keeps its rate, its MRP is set to 0, and the
                    // change is listed; otherwise MRP is left as it is and a warning is recorded.
                    if (o.ClearMrpWhenRateAbove)
                    {
                        res.MrpCleared.Add($"{code} {name} (rate {item.SalePrice:0.00}, old MRP {item.Mrp:0.00})");
                        item.Mrp = 0;
                    }
                    else
                        res.Warnings.Add($"Item {code} {name}: sales rate {item.SalePrice:0.00} is above MRP {item.Mrp:0.00} — billing will block it until corrected.");
                }

                // Keeps one rate tier per level in step with the legacy price. A price of zero
                // or less removes the tier from both the item and the context. A positive price
                // updates the existing tier or adds a new one, so re-running with UpdateExisting
                // leaves one tier per level.
                void Tier(string level, decimal price)
                {
                    var existingTier = item.PriceTiers.FirstOrDefault(x => x.Level == level);
                    if (price <= 0)
                    {
                        if (existingTier != null) { item.PriceTiers.Remove(existingTier); db.ItemPriceTiers.Remove(existingTier); }
                        return;
                    }
                    if (existingTier == null)
                    {
                        existingTier = new ItemPriceTier { ItemId = item.Id, Mode = PricingMode.FixedPrice, Level = level };
                        item.PriceTiers.Add(existingTier);
                    }
                    existingTier.Price = price;
                }
                Tier("Rate 1", D(r, "MRP1"));
                Tier("Rate 2", D(r, "MRP2"));
                Tier("Rate 3", D(r, "MRP3"));
                if (exists) { res.ItemsUpdated++; }
                else { db.Items.Add(item); existingItems[code] = item; res.ItemsCreated++; }
                // Maps legacy IDs to BririVex items for both created and updated items; the stock step
                // uses this map to resolve Item_ID.
                legacyIdToItem[Convert.ToInt32(r["ID"])] = item.Id;
            }

            if (o.OpeningStock)
            {
                // Net quantity per legacy item is total inward minus total outward, counted only
                // over rows whose status is 'A'.
                var liab = await Query(c,
                    "select Item_ID, sum(isnull(Inward_Qty,0) - isnull(Outward_Qty,0)) qty, max(isnull(Landing_Cost,0)) lc " +
                    "from Stock_Liability_" + suffix + " where upper(rtrim(Status)) = 'A' group by Item_ID");
                // Items in this branch that already have an opening movement are collected so that
                // repeat imports add none.
                var existingStock = await db.StockMovements.Where(m => m.BranchId == branchId && m.Type == MovementType.Opening)
                    .Select(m => m.ItemId).ToListAsync(ct);
                var hasOpening = existingStock.ToHashSet();
                foreach (DataRow r in liab.Rows)
                {
                    // Stock rows whose Item_ID is null, or points to an item that was skipped or
                    // not imported, are dropped.
                    if (r["Item_ID"] is DBNull || !legacyIdToItem.TryGetValue(Convert.ToInt32(r["Item_ID"]), out var itemId)) continue;
                    // Quantity is rounded to three decimals before the zero check, so residues
                    // smaller than 0.0005 count as zero.
                    var qty = Math.Round(Convert.ToDecimal(r["qty"]), 3);
                    if (qty == 0) continue;
                    if (hasOpening.Contains(itemId)) continue; // never double-create an opening
                    // This lookup always succeeds, because every mapped ID came from an entry in
                    // existingItems, including items created in this run.
                    var it = existingItems.Values.First(i => i.Id == itemId);
                    // A negative net goes on the out side. For example, qty -2.5 at a landing cost
                    // of 40 gives OutQty 2.5, InQty 0 and Value -100.00, and the item is listed
                    // under NegativeStock.
                    db.StockMovements.Add(new StockMovement
                    {
                        CompanyId = companyId, BranchId = branchId, ItemId = itemId,
                        Type = MovementType.Opening, Date = today, DocumentNumber = "Opening (import)",
                        InQty = qty > 0 ? qty : 0, OutQty = qty < 0 ? -qty : 0,
                        UnitCost = it.LandingCost, Value = Math.Round(qty * it.LandingCost, 2)
                    });
                    res.OpeningStockRows++;
                    if (qty < 0) res.NegativeStock.Add($"{it.Code} {it.Name} ({qty:0.###})");
                }
            }
            // One save commits the items, the new reference rows, the price tiers and the stock
            // movements together.
            await db.SaveChangesAsync(ct);
        }

        if (o.Parties)
        {
            var parties = await Query(c,
                "select * from Ledger_Master_" + suffix + " where Ledger_Type = 'L' and Group_ID in (1,2)");
            // Outstanding per party (Bills_Out impact): asset balances (DBAMT-CRAMT) include opening bills + both
            // settlement sides, so one balance per party reconciles to the source report.
            var outstanding = new Dictionary<int, decimal>();
            // If the Bills_Out query fails, a warning is recorded and every party falls back to
            // its Open_Amount.
            if (o.OutstandingAsOpening)
                try
                {
                    var ob = await Query(c,
                        "select LEDGER_ID, sum(isnull(DBAMT,0) - isnull(CRAMT,0)) bal from Bills_Out_" + suffix +
                        " where upper(rtrim(Status)) = 'A' group by LEDGER_ID");
                    foreach (DataRow r in ob.Rows)
                        if (r["LEDGER_ID"] is not DBNull) outstanding[Convert.ToInt32(r["LEDGER_ID"])] = Convert.ToDecimal(r["bal"]);
                }
                catch (SqlException ex) { res.Warnings.Add("Outstanding not imported: " + ex.Message); }
            // Both account groups must already exist; FirstAsync throws if either name is missing,
            // and nothing from the party phase has been added by then.
            var arGrp = await db.AccountGroups.FirstAsync(g => g.Name == "Sundry Debtors", ct);
            var apGrp = await db.AccountGroups.FirstAsync(g => g.Name == "Sundry Creditors", ct);
            // Codes compare case-insensitively, and codes added during the run block later reuse.
            var codes = (await db.Parties.Select(p => p.Code).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Stores name plus mobile as the duplicate key, with a null mobile becoming an empty
            // string so it matches the key built for a party with no usable number.
            var phones = (await db.Parties.Select(p => p.Name + "|" + (p.Mobile ?? "")).ToListAsync(ct))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var mobiles = (await db.Parties.Where(p => p.Mobile != null).Select(p => p.Mobile!).ToListAsync(ct))
                .ToHashSet();
            // Generated numbering starts after the count of existing codes with that prefix. With
            // twelve C codes, the next customer gets C0013, and the loop below moves past any code
            // that is already taken.
            int ci = codes.Count(x => x.StartsWith('C')) + 1;
            int si = codes.Count(x => x.StartsWith('S')) + 1;
            foreach (DataRow r in parties.Rows)
            {
                var name = (S(r, "Ledger_Name") ?? "").Trim();
                // The legacy system seeds its default ledgers as placeholders ("Cash Sales" /
                // "Opeing Customer" / "Opeing Supplier"). Only import them when they carry a real
                // opening balance — otherwise they're empty defaults, not real parties.
                bool isPlaceholder = name.Equals("Cash Sales", StringComparison.OrdinalIgnoreCase)
                                  || name.StartsWith("Opeing", StringComparison.OrdinalIgnoreCase)
                                  || name.StartsWith("Opening", StringComparison.OrdinalIgnoreCase);
                // Placeholder ledgers are kept only with a non-zero Bills_Out balance; their
                // Open_Amount is not checked here.
                bool hasBalance = outstanding.TryGetValue(Convert.ToInt32(r["ID"]), out var obal) && obal != 0;
                if (name.Length == 0 || (isPlaceholder && !hasBalance)) { res.PartiesSkipped++; continue; }
                if (isPlaceholder)
                    res.Warnings.Add($"{name}: legacy placeholder ledger with balance {Math.Abs(obal):0.00} {(obal > 0 ? "Dr" : "Cr")} imported as-is — review and transfer it to the right party.");
                bool supplier = Convert.ToInt32(r["Group_ID"]) == 2;
                var mob = Mobile(S(r, "Cell_No")) ?? Mobile(S(r, "Phone_Number"));
                // A party with the same name and mobile as an existing one, or as one imported
                // earlier in this run, is skipped as a duplicate.
                if (phones.Contains(name + "|" + mob)) { res.PartiesSkipped++; continue; }
                // Mobiles must be unique, so a clash keeps the party and only drops its mobile.
                if (mob != null && mobiles.Contains(mob)) { res.Warnings.Add($"{name}: mobile {mob} already used — imported without mobile."); mob = null; }
                var rawCode = S(r, "Code");
                // The legacy code is kept when it is present and free; otherwise a prefixed code
                // with a four-digit sequence is generated.
                string code = (rawCode is { Length: > 0 } && !codes.Contains(rawCode)) ? rawCode
                    : (supplier ? "S" + si++.ToString("0000") : "C" + ci++.ToString("0000"));
                while (codes.Contains(code)) code = (supplier ? "S" : "C") + (supplier ? si++ : ci++).ToString("0000");
                codes.Add(code);
                if (mob != null) mobiles.Add(mob);

                // With no balance at all, customers default to the debit side and suppliers to the
                // credit side.
                decimal open = 0; bool openDebit = !supplier;
                // A Bills_Out balance takes priority over Open_Amount. For example, a balance of
                // -1500 gives open 1500 on the credit side and an account OpeningBalance of -1500.
                if (outstanding.TryGetValue(Convert.ToInt32(r["ID"]), out var bal) && bal != 0)
                {
                    open = Math.Abs(bal);
                    openDebit = bal > 0; // positive = party owes us
                }
                else
                {
                    var opAmt = D(r, "Open_Amount");
                    if (opAmt > 0)
                    {
                        open = opAmt;
                        // Any Open_Type other than Credit, including a missing one, is treated as
                        // debit.
                        openDebit = !string.Equals(S(r, "Open_Type"), "Credit", StringComparison.OrdinalIgnoreCase);
                    }
                }

                var gstin = S(r, "GSTIN")?.ToUpperInvariant();
                // A GSTIN that is not exactly 15 characters is discarded; a null GSTIN stays null,
                // because the pattern does not match null.
                if (gstin is { Length: not 15 }) gstin = null;
                var account = new Account
                {
                    CompanyId = companyId, GroupId = supplier ? apGrp.Id : arGrp.Id,
                    Code = code, Name = name,
                    OpeningBalance = openDebit ? open : -open
                };
                var party = new Party
                {
                    CompanyId = companyId, Type = supplier ? PartyType.Supplier : PartyType.Customer,
                    Code = code, Name = name, LocalName = S(r, "Tamil_Name"), ShortName = S(r, "Short_Name"),
                    Mobile = mob, AltPhone = S(r, "Phone_Number"), Email = S(r, "Email_ID"),
                    ContactPerson = S(r, "Contact_Person"),
                    Address = new BririVex.Domain.Organization.Address
                    {
                        Line1 = S(r, "Address1"), Line2 = S(r, "Address2"), Line3 = S(r, "Address3"),
                        City = S(r, "City"), State = S(r, "State"), Pincode = S(r, "Pincode"),
                        StateCode = gstin?[..2] ?? (S(r, "State")?.Contains("TAMIL", StringComparison.OrdinalIgnoreCase) == true ? "33" : null)
                    },
                    Gstin = gstin, Pan = S(r, "PAN_No")?.ToUpperInvariant(), Aadhaar = S(r, "Aadhar_No"),
                    Bank = new BririVex.Domain.Organization.BankDetails
                    {
                        BankName = S(r, "Bank_Name"), AccountName = S(r, "Account_Name"),
                        AccountNumber = S(r, "Account_Number"), Ifsc = S(r, "IFSC_Code"), BranchName = S(r, "Branch")
                    },
                    PriceLevel = string.Equals(S(r, "Price_Type"), "Wholesale", StringComparison.OrdinalIgnoreCase)
                        ? PricingMode.Wholesale : PricingMode.Retail,
                    CreditDays = r.Table.Columns.Contains("DueDays") && r["DueDays"] is not DBNull ? Convert.ToInt32(r["DueDays"]) : 0,
                    OpeningBalance = open, OpeningIsDebit = openDebit,
                    LedgerId = account.Id,
                    IsActive = !string.Equals(S(r, "Status"), "D", StringComparison.OrdinalIgnoreCase)
                };
                // The account and the party are added together, so the party's LedgerId points to
                // the account that carries the same code and signed balance.
                db.Accounts.Add(account);
                db.Parties.Add(party);
                // The opening bill is added only for a non-zero balance, and it is receivable when
                // the balance is on the debit side.
                if (open > 0)
                    db.OpenBills.Add(new OpenBill
                    {
                        CompanyId = companyId, BranchId = branchId, PartyId = party.Id,
                        BillNo = "Opening", BillDate = today,
                        IsReceivable = openDebit, Amount = open
                    });
                if (supplier) res.SuppliersCreated++; else res.CustomersCreated++;
                // Recording the key here makes a second legacy row with the same name and mobile
                // count as a duplicate.
                phones.Add(name + "|" + mob);
            }
            // One save commits all accounts, parties and opening bills for the run.
            await db.SaveChangesAsync(ct);
        }
        return res;
    }

    /// <summary>
    /// Returns the trimmed text, or null when the column is missing, the value is DBNull, or the
    /// text is empty, "-" or "NULL" in any case.
    /// </summary>
    static string? S(DataRow r, string col) =>
        r.Table.Columns.Contains(col) && r[col] is not DBNull
            ? (Convert.ToString(r[col])?.Trim() is { Length: > 0 } x && x != "-" && !x.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? x : null)
            : null;

    /// <summary>
    /// Missing columns, DBNull and values that cannot be converted all give 0, so a bad price or
    /// quantity reads as zero rather than failing the import.
    /// </summary>
    static decimal D(DataRow r, string col)
    {
        if (!r.Table.Columns.Contains(col) || r[col] is DBNull) return 0;
        try { return Convert.ToDecimal(r[col]); } catch { return 0; }
    }

    /// <summary>
    /// Keeps only the digits and drops a leading 91 from 12-digit numbers; the result must be 10
    /// digits starting with 6 to 9. For example, "+91 98765-43210" becomes "9876543210", while a
    /// 9-digit number becomes null.
    /// </summary>
    static string? Mobile(string? s)
    {
        if (s == null) return null;
        var d = new string(s.Where(char.IsDigit).ToArray());
        if (d.Length == 12 && d.StartsWith("91")) d = d[2..];
        return d.Length == 10 && d[0] >= '6' ? d : null;
    }

    /// <summary>
    /// Spelling variants map to one code after upper-casing and trimming trailing dots, so "Kgs."
    /// becomes "KG"; an unknown unit is kept and cut to 10 characters, and a blank one becomes
    /// "NOS".
    /// </summary>
    static string NormUnit(string? uom)
    {
        var s = (uom ?? "").Trim().ToUpperInvariant().TrimEnd('.');
        return s switch
        {
            "NOS" or "NO" or "NUMBERS" or "-" or "" => "NOS",
            "PCS" or "PC" or "PIECE" or "PIECES" => "PCS",
            "PKT" or "PAC" or "PACKETS" or "PACKET" or "PKTS" => "PKT",
            "KGS" or "KG" or "KILO" or "KILOGRAM" => "KG",
            "GMS" or "GM" or "GRAMS" or "GRAM" or "G" => "GM",
            "LTR" or "LITRE" or "LITER" or "LTRS" or "L" => "LTR",
            "MLS" or "ML" => "ML",
            "BOX" or "BOXES" => "BOX",
            "BAG" or "BAGS" => "BAG",
            "DOZ" or "DOZEN" => "DOZ",
            _ => s.Length > 10 ? s[..10] : s
        };
    }
}
