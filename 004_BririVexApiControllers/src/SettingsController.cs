/*
 * Serves the api/settings endpoints that read and change company configuration: key/value screens
 * (variables, printer, sms), feature flags, per-screen form layouts, counter devices, label print
 * templates, document numbering series, and the mapping of posting roles to ledger accounts. Most
 * handlers load tracked rows through the shared BririVexDbContext, validate the request, change the
 * entities and finish with one SaveChangesAsync, so a validation failure returns before anything
 * is saved. Screen-style settings go through SettingsAdminService, while single values with a
 * branch override are read through SettingsService. The company is taken from IRequestContext on
 * every call, and several writes add an AuditLog row in the same save as the change.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Organization;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BririVex.Api.Controllers;

/// <summary>
/// General configuration — variables (printer / sms), feature toggles and form layouts —
/// stored as <c>Setting</c> rows. Variables are company-wide with an optional per-branch override.
/// </summary>
[ApiController, Authorize]
[Route("api/settings")]
public sealed class SettingsController(BririVexDbContext db, IRequestContext ctx, SettingsAdminService settings, SettingsService values) : ControllerBase
{
    private BririVexDbContext _db = db;
    private IRequestContext _ctx = ctx;

    private SettingsAdminService _settings = settings;

    private SettingsService _values = values;

    /// <summary>
    /// Current company from the request context. The null-forgiving Value throws
    /// InvalidOperationException when the request carries no company, so every handler assumes a
    /// company-scoped caller.
    /// </summary>
    private Guid Company => this._ctx.CompanyId!.Value;

    /// <summary>
    /// Wraps a message as { error = m } in a 400 response, the same body shape that the NotFound
    /// and 422 results in this controller use.
    /// </summary>
    private IActionResult Bad(string m)
    {
        return BadRequest(new { error = m });
    }

    /// <summary>
    /// Normalises optional text by trimming it, and turns null, empty or whitespace-only input into
    /// null. For example, '  COM3 ' becomes 'COM3' and '   ' becomes null.
    /// </summary>
    private static string? N(string? s)
    {
        if (!string.IsNullOrWhiteSpace(s))
        {
            return s.Trim();
        }

        return null;
    }

    /// <summary>
    /// Request body for the key/value screens. Values maps setting keys to new values, and BranchId
    /// null means the company level. ClearSecrets is passed through to SaveAsync, and its entries
    /// are named in the audit detail after the keys of Values.
    /// </summary>
    public sealed record SaveSettingsDto(Guid? BranchId, Dictionary<string, string?> Values, List<string>? ClearSecrets);

    /// <summary>
    /// Shared save path for variables, printer and sms. It checks that a given branch exists, lets
    /// SettingsAdminService validate and store the values (the service returns an error message or
    /// null), then audits and saves. A null Values dictionary is treated as empty rather than
    /// rejected.
    /// </summary>
    private async Task<IActionResult> SaveScreen(string screen, SaveSettingsDto d)
    {
        Guid b = default(Guid);
        if (d.BranchId.HasValue)
        {
            b = d.BranchId.GetValueOrDefault();
            // An unknown branch is rejected before SaveAsync runs, so no override is ever passed
            // for a branch id that has no row.
            if (!(await this._db.Branches.AnyAsync((Branch x) => x.Id == b)))
            {
                return this.Bad("Branch not found.");
            }
        }
        // A non-null string from SaveAsync is a validation message; it is returned as 400 before
        // any audit row is added.
        string? error = await this._settings.SaveAsync(this.Company, screen, d.BranchId, d.Values ?? new Dictionary<string, string>(), d.ClearSecrets);
        if (error != null)
        {
            return this.Bad(error);
        }
        // The audit detail holds only key names, never the values: Values keys followed by
        // ClearSecrets entries. For example, Values {a, b} with ClearSecrets [c] gives 'a, b, c'.
        this._db.AuditLogs.Add(new AuditLog
        {
            CompanyId = this.Company,
            BranchId = d.BranchId,
            UserId = this._ctx.UserId,
            AtUtc = DateTime.UtcNow,
            Action = "settings." + screen,
            Detail = string.Join(", ", (d.Values ?? new Dictionary<string, string>()).Keys.Concat(d.ClearSecrets ?? new List<string>()))
        });
        await this._db.SaveChangesAsync();
        return this.NoContent();
    }

    [HttpGet("variables"), Permission("settings.preferences", PermissionAction.View)]
    public async Task<IActionResult> Variables([FromQuery] Guid? branchId)
    {
        List<SettingsAdminService.Row> list = await this._settings.ListAsync(this.Company, "variables", branchId);
        return this.Ok(list);
    }

    [HttpPut("variables"), Permission("settings.preferences", PermissionAction.Edit)]
    public Task<IActionResult> SaveVariables(SaveSettingsDto d)
    {
        return this.SaveScreen("variables", d);
    }

    /// <summary>Feature flags honoured by the POS.</summary>
    [HttpGet("features")]
    public async Task<IActionResult> Features()
    {
        // Builds a map from feature name, with the 'feature.' prefix removed, to its boolean value
        // resolved for the caller's current branch. Values are read one at a time in catalog
        // order.
        Dictionary<string, bool> r = new Dictionary<string, bool>();
        string[] features = SettingsCatalog.K.Features;
        foreach (string k in features)
        {
            // Each catalog key is expected to start with 'feature.'. Its first eight characters
            // are cut without checking them, so 'feature.abc' is returned as 'abc'.
            int prefixLength = "feature.".Length;
            r[k.Substring(prefixLength, k.Length - prefixLength)] = await this._values.GetBoolAsync(this.Company, k, this._ctx.BranchId);
        }
        return this.Ok(r);
    }

    /// <summary>
    /// Setting key for a screen's layout; for example, screen 'sales-invoice' gives
    /// 'form.sales-invoice'.
    /// </summary>
    private static string LayoutKey(string screen)
    {
        return "form." + screen;
    }

    /// <summary>
    /// Screen names start with a lowercase letter or digit, followed by up to 59 lowercase letters,
    /// digits, dots or hyphens, so 1 to 60 characters in all. 'Sales' and '-x' fail.
    /// </summary>
    private static readonly Regex LayoutName = new Regex("^[a-z0-9][a-z0-9.-]{0,59}$");

    /// <summary>
    /// Field names are 1 to 40 letters, digits, underscores, dots or hyphens. Spaces and the empty
    /// string fail.
    /// </summary>
    private static readonly Regex FieldName = new Regex("^[A-Za-z0-9_.-]{1,40}$");

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so stored layouts
    /// take the shape {'hidden':[...],'required':[...]}.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>
    /// Hidden and Required are lists of field names; null in either means none.
    /// </summary>
    public sealed record FormLayoutDto(List<string>? Hidden, List<string>? Required);

    /// <summary>Fields the current user's company has hidden / required-ed on a form — applied across the UI.</summary>
    [HttpGet("form-layout/{screen}")]
    public async Task<IActionResult> FormLayout(string screen)
    {
        // The screen name is validated before it becomes part of the setting key.
        if (!LayoutName.IsMatch(screen))
        {
            return this.Bad("Invalid screen name.");
        }
        // Layouts are company-wide only, so just the row with no branch and no node is read. It is
        // read untracked because it is not changed.
        Setting? row = await (from x in this._db.Settings.AsNoTracking()
                              where x.CompanyId == this.Company && x.BranchId == null && x.NodeId == null && x.Key == LayoutKey(screen)
                              select x).FirstOrDefaultAsync();
        // A missing row, a blank value or unreadable stored JSON all produce an empty layout
        // instead of an error, so a damaged row does not break the form.
        if (row == null || string.IsNullOrWhiteSpace(row.Value))
        {
            return this.Ok(new FormLayoutDto(null, null));
        }
        try
        {
            return this.Ok(JsonSerializer.Deserialize<FormLayoutDto>(row.Value, JsonOpts) ?? new FormLayoutDto(null, null));
        }
        catch (JsonException)
        {
            return this.Ok(new FormLayoutDto(null, null));
        }
    }

    [HttpPut("form-layout/{screen}"), Permission("settings.preferences", PermissionAction.Edit)]
    public async Task<IActionResult> SaveFormLayout(string screen, FormLayoutDto d)
    {
        if (!LayoutName.IsMatch(screen))
        {
            return this.Bad("Invalid screen name.");
        }
        // Duplicates are removed within each list, but the same field may still appear in both
        // Hidden and Required.
        List<string> hidden = (d.Hidden ?? new List<string>()).Distinct().ToList();
        List<string> required = (d.Required ?? new List<string>()).Distinct().ToList();
        // At most 300 names in total after de-duplication, and each must match FieldName. A null
        // entry is checked as '' and so fails.
        if (hidden.Count + required.Count > 300 || hidden.Concat(required).Any((string f) => !FieldName.IsMatch(f ?? "")))
        {
            return this.Bad("Invalid field list.");
        }
        string json = JsonSerializer.Serialize(new FormLayoutDto(hidden, required), JsonOpts);
        // Second cap, on the serialized size: 4000 characters of JSON. This can be hit well below
        // 300 names; for example, 300 names of 40 characters already need 12000.
        if (json.Length > 4000)
        {
            return this.Bad("Too many fields in the layout.");
        }
        string key = LayoutKey(screen);
        // IgnoreQueryFilters lets a soft-deleted row with the same key be found and revived,
        // instead of adding a second row with that key.
        Setting? row = await (from x in this._db.Settings.IgnoreQueryFilters()
                              where x.CompanyId == this.Company && x.BranchId == null && x.NodeId == null && x.Key == key
                              select x).FirstOrDefaultAsync();
        if (row == null)
        {
            this._db.Settings.Add(new Setting
            {
                CompanyId = this.Company,
                Key = key,
                Value = json
            });
        }
        else
        {
            // Clearing IsDeleted restores a revived row; on a live row it changes nothing.
            row.IsDeleted = false;
            row.Value = json;
        }
        // The audit row for a layout change holds only the screen name. It is saved in the same
        // SaveChangesAsync as the setting.
        this._db.AuditLogs.Add(new AuditLog
        {
            CompanyId = this.Company,
            UserId = this._ctx.UserId,
            AtUtc = DateTime.UtcNow,
            Action = "settings.form-layout",
            Detail = screen
        });
        await this._db.SaveChangesAsync();
        return this.NoContent();
    }

    [HttpDelete("form-layout/{screen}"), Permission("settings.preferences", PermissionAction.Edit)]
    public async Task<IActionResult> ResetFormLayout(string screen)
    {
        if (!LayoutName.IsMatch(screen))
        {
            return this.Bad("Invalid screen name.");
        }
        // Unlike the save path, this query keeps any query filters, so only a live row is found.
        // When there is none the call still returns 204, so resetting twice does nothing more.
        Setting? row = await (from x in this._db.Settings
                              where x.CompanyId == this.Company && x.BranchId == null && x.NodeId == null && x.Key == LayoutKey(screen)
                              select x).FirstOrDefaultAsync();
        if (row != null)
        {
            // Once the row is removed, GET returns the empty layout again.
            this._db.Settings.Remove(row);
            await this._db.SaveChangesAsync();
        }
        return this.NoContent();
    }

    [HttpGet("printer"), Permission("settings.printers", PermissionAction.View)]
    public async Task<IActionResult> Printer([FromQuery] Guid? branchId)
    {
        // Branch names are loaded once into a dictionary so each counter can show its branch name;
        // a counter whose branch has no row shows ''.
        Dictionary<Guid, string> branches = await this._db.Branches.AsNoTracking().ToDictionaryAsync((Branch b) => b.Id, (Branch b) => b.Name);
        List<Node> nodes = await (from n in this._db.Nodes.AsNoTracking()
                                  orderby n.Code
                                  select n).ToListAsync();
        List<SettingsAdminService.Row> rows = await this._settings.ListAsync(this.Company, "printer", branchId);
        // The response combines the printer setting rows with each counter's own device fields,
        // with kind sent as its enum name.
        return this.Ok(new { settings = rows, nodes = from n in nodes select new { n.Id, n.Code, n.Name, kind = n.Kind.ToString(), branchName = branches.GetValueOrDefault(n.BranchId, ""), n.ReceiptPrinter, n.LabelPrinter, n.WeighingScalePort, n.CashDrawerMode } });
    }

    [HttpPut("printer"), Permission("settings.printers", PermissionAction.Edit)]
    public Task<IActionResult> SavePrinter(SaveSettingsDto d)
    {
        return this.SaveScreen("printer", d);
    }

    public sealed record NodeDevicesDto(string? ReceiptPrinter, string? LabelPrinter, string? WeighingScalePort, string? CashDrawerMode);

    /// <summary>Devices attached to one counter (node); blank = use the Organization defaults.</summary>
    [HttpPut("printer/nodes/{id:guid}"), Permission("settings.printers", PermissionAction.Edit)]
    public async Task<IActionResult> SaveNodeDevices(Guid id, NodeDevicesDto d)
    {
        Node? n = await (from x in this._db.Nodes
                         where x.Id == id
                         select x).FirstOrDefaultAsync();
        if (n == null)
        {
            return this.NotFound(new { error = "Counter not found." });
        }
        string? cashDrawerMode = d.CashDrawerMode;
        // CashDrawerMode is checked before trimming. Null or empty is accepted and stored as null,
        // and 'None', 'Printer' and 'Serial' are accepted only as exact strings. Anything else,
        // including whitespace-only text or ' Serial', is rejected.
        if (!string.IsNullOrEmpty(cashDrawerMode) && cashDrawerMode != "None" && cashDrawerMode != "Printer" && cashDrawerMode != "Serial")
        {
            return this.Bad("Cash drawer: None, Printer (kick via receipt printer) or Serial.");
        }
        // Every device field is replaced: a field sent as null or blank is cleared to null, not
        // left as it was.
        n.ReceiptPrinter = N(d.ReceiptPrinter);
        n.LabelPrinter = N(d.LabelPrinter);
        n.WeighingScalePort = N(d.WeighingScalePort);
        n.CashDrawerMode = N(d.CashDrawerMode);
        await this._db.SaveChangesAsync();
        return this.NoContent();
    }

    [HttpGet("label-templates")]
    public async Task<IActionResult> LabelTemplates()
    {
        // Default templates sort first, then by name, and language is sent as its enum name.
        var list = await (from t in this._db.LabelTemplates.AsNoTracking()
                          orderby t.IsDefault descending, t.Name
                          select new { t.Id, t.Name, language = t.Language.ToString(), t.WidthMm, t.HeightMm, t.Columns, t.Body, t.IsDefault, t.IsActive }).ToListAsync();
        return this.Ok(list);
    }

    [HttpGet("label-design")]
    public async Task<IActionResult> LabelDesign()
    {
        // Each value is read with the caller's current branch, which lets a branch-level value
        // apply where one is set.
        string layout = await this._values.GetAsync(this.Company, SettingsService.Keys.LabelLayout, this._ctx.BranchId);
        string defaultSize = await this._values.GetAsync(this.Company, SettingsCatalog.K.LabelDefaultSize, this._ctx.BranchId);
        string costCipher = await this._values.GetAsync(this.Company, SettingsCatalog.K.LabelCostCipher, this._ctx.BranchId);
        return this.Ok(new { layout, defaultSize, costCipher });
    }

    [HttpGet("label-templates/placeholders")]
    public IActionResult Placeholders()
    {
        return this.Ok(LabelTemplateRenderer.Placeholders);
    }

    /// <summary>
    /// IsActive is true when a request omits it.
    /// </summary>
    public sealed record LabelTemplateDto(string Name, LabelLanguage Language, decimal WidthMm, decimal HeightMm, int Columns, string Body, bool IsDefault, bool IsActive = true);

    /// <summary>
    /// Returns the first failing rule as a message, or null when the template passes. id excludes
    /// the template being edited from the name check; on create it is null, so every existing name
    /// counts.
    /// </summary>
    private async Task<string?> ValidateTemplate(LabelTemplateDto d, Guid? id)
    {
        if (string.IsNullOrWhiteSpace(d.Name))
        {
            return "Template name is required.";
        }
        // Uniqueness is checked on the trimmed name, the same form ApplyTemplate stores, so '
        // Shelf ' clashes with an existing 'Shelf'.
        string nameKey = d.Name.Trim();
        if (await this._db.LabelTemplates.AnyAsync((LabelTemplate t) => t.Name == nameKey && t.Id != id))
        {
            return "A template named '" + nameKey + "' already exists.";
        }
        if (string.IsNullOrWhiteSpace(d.Body))
        {
            return "Template body (printer commands) is required.";
        }
        // Length is measured before ApplyTemplate turns CRLF into LF, so each CRLF line ending
        // counts as two characters here.
        if (d.Body.Length > 8000)
        {
            return "Template body is too long (max 8000 characters).";
        }
        // Width and height must each be above 0 and at most 200. For example, 0.5 passes, while 0
        // and 201 fail.
        if (d.WidthMm <= 0m || d.WidthMm > 200m || d.HeightMm <= 0m || d.HeightMm > 200m)
        {
            return "Label width and height must be between 1 and 200 mm.";
        }
        // Columns across must be 1 to 4 inclusive.
        if (d.Columns < 1 || d.Columns > 4)
        {
            return "Columns across: 1 to 4.";
        }
        return null;
    }

    /// <summary>
    /// Copies the request onto the entity, trimming the name and turning CRLF line endings into LF.
    /// When this template is marked default, every other default template is cleared in the same
    /// unit of work, so the next save leaves a single default.
    /// </summary>
    private async Task ApplyTemplate(LabelTemplate t, LabelTemplateDto d)
    {
        t.Name = d.Name.Trim();
        t.Language = d.Language;
        t.WidthMm = d.WidthMm;
        t.HeightMm = d.HeightMm;
        t.Columns = d.Columns;
        t.Body = d.Body.Replace("\r\n", "\n");
        t.IsDefault = d.IsDefault;
        t.IsActive = d.IsActive;
        if (d.IsDefault)
        {
            List<LabelTemplate> list = await (from x in this._db.LabelTemplates
                                              where x.Id != t.Id && x.IsDefault
                                              select x).ToListAsync();
            foreach (LabelTemplate o in list)
            {
                o.IsDefault = false;
            }
        }
    }

    [HttpPost("label-templates"), Permission("settings.printers", PermissionAction.Create)]
    public async Task<IActionResult> CreateTemplate(LabelTemplateDto d)
    {
        // Validation runs before the entity is created, so a rejected request adds nothing to the
        // context.
        string? error = await this.ValidateTemplate(d, null);
        if (error != null)
        {
            return this.Bad(error);
        }
        LabelTemplate t = new LabelTemplate
        {
            CompanyId = this.Company
        };
        // ApplyTemplate may clear other defaults; those changes and the new row are saved in one
        // SaveChangesAsync.
        await this.ApplyTemplate(t, d);
        this._db.LabelTemplates.Add(t);
        await this._db.SaveChangesAsync();
        return this.Ok(new { t.Id });
    }

    [HttpPut("label-templates/{id:guid}"), Permission("settings.printers", PermissionAction.Edit)]
    public async Task<IActionResult> UpdateTemplate(Guid id, LabelTemplateDto d)
    {
        LabelTemplate? t = await (from x in this._db.LabelTemplates
                                  where x.Id == id
                                  select x).FirstOrDefaultAsync();
        if (t == null)
        {
            return this.NotFound(new { error = "Template not found." });
        }
        // Passing id lets the template keep its own name during the uniqueness check.
        string? error = await this.ValidateTemplate(d, id);
        if (error != null)
        {
            return this.Bad(error);
        }
        await this.ApplyTemplate(t, d);
        await this._db.SaveChangesAsync();
        return this.Ok(new { t.Id });
    }

    [HttpDelete("label-templates/{id:guid}"), Permission("settings.printers", PermissionAction.Delete)]
    public async Task<IActionResult> DeleteTemplate(Guid id)
    {
        LabelTemplate? t = await (from x in this._db.LabelTemplates
                                  where x.Id == id
                                  select x).FirstOrDefaultAsync();
        if (t == null)
        {
            return this.NotFound(new { error = "Template not found." });
        }
        // Before removal the name gets '~del~' plus a UTC timestamp in yyMMddHHmmss form appended.
        // If the row is kept in storage, its name then no longer equals the plain name that
        // ValidateTemplate compares against.
        t.Name = $"{t.Name}~del~{DateTime.UtcNow:yyMMddHHmmss}";
        this._db.LabelTemplates.Remove(t);
        await this._db.SaveChangesAsync();
        return this.NoContent();
    }

    public sealed record PreviewDto(string? Body);

    /// <summary>Render a template with sample values — the design-screen preview.</summary>
    [HttpPost("label-templates/preview"), Permission("settings.printers", PermissionAction.View)]
    public async Task<IActionResult> PreviewTemplate(PreviewDto d)
    {
        // FirstAsync throws when the company row does not exist. The company name feeds the sample
        // values.
        string company = await (from c in this._db.Companies.AsNoTracking()
                                where c.Id == this.Company
                                select c.Name).FirstAsync();
        // The cost cipher is read for the caller's current branch and passed into the sample
        // values, so the preview reflects the configured cipher.
        string costCipher = await this._settings.GetAsync(this.Company, SettingsCatalog.K.LabelCostCipher, this._ctx.BranchId);
        // A null body renders as an empty template, and nothing is saved.
        return this.Ok(new { output = LabelTemplateRenderer.Render(d.Body ?? "", LabelTemplateRenderer.Sample(company, costCipher)) });
    }

    [HttpGet("sms"), Permission("settings.messaging", PermissionAction.View)]
    public async Task<IActionResult> Sms()
    {
        // SMS rows are listed without a branch, matching SaveSms, which always stores them at
        // company level.
        List<SettingsAdminService.Row> list = await this._settings.ListAsync(this.Company, "sms", null);
        return this.Ok(list);
    }

    [HttpPut("sms"), Permission("settings.messaging", PermissionAction.Edit)]
    public Task<IActionResult> SaveSms(SaveSettingsDto d)
    {
        // BranchId is forced to null, so a branch sent by the client is ignored and SMS settings
        // stay company-wide.
        return this.SaveScreen("sms", d with
        {
            BranchId = null
        });
    }

    public sealed record SmsTestDto(string Channel, string? Template, string? Mobile, string? Email, bool Send);

    /// <summary>
    /// Checks a candidate series in order: the issuing counter exists, the branch exists,
    /// SeriesRules accepts it, and the number it would issue next is not already a document number
    /// in that branch. The first three failures give 400, a number clash gives 422, and null means
    /// all checks passed.
    /// </summary>
    private async Task<IActionResult?> ValidateSeries(SeriesDto d, Guid? id, DocumentSeries s)
    {
        Node? node = await (from n in this._db.Nodes.AsNoTracking()
                            where n.Id == d.NodeId
                            select n).FirstOrDefaultAsync();
        if (node == null)
        {
            return this.Bad("Select the counter (node) that issues these numbers.");
        }
        bool branchExists = await this._db.Branches.AnyAsync((Branch b) => b.Id == d.BranchId);
        if (!branchExists)
        {
            return this.Bad("Select a branch.");
        }
        int fyStart = await this.FyStartMonth();
        // Today is taken from the server's local clock and drives the date parts and financial
        // year of the formatted number.
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        string? error = SeriesRules.Validate(s, node.Code, today, fyStart);
        if (error != null)
        {
            return this.Bad(error);
        }
        // Builds the exact number the series would issue next, from NextNumber, the counter code
        // and the financial-year start. Only this one number is checked, not later ones.
        string next = s.Format(s.NextNumber, today, node.Code, fyStart);
        // Sales, purchase and voucher numbers share one namespace per branch here. Each later
        // query runs only when the earlier ones found no clash.
        bool taken = await this._db.SalesDocuments.AnyAsync(x => x.BranchId == d.BranchId && x.Number == next);
        if (!taken)
        {
            taken = await this._db.PurchaseDocuments.AnyAsync(x => x.BranchId == d.BranchId && x.Number == next);
        }
        if (!taken)
        {
            taken = await this._db.Vouchers.AnyAsync(x => x.BranchId == d.BranchId && x.Number == next);
        }
        if (taken)
        {
            return this.UnprocessableEntity(new { error = "Number '" + next + "' is already used by a document. Set a higher next number." });
        }
        return null;
    }

    /// <summary>
    /// Copies request fields onto a series, with null Name and Pattern stored as '' and both
    /// trimmed. CurrentFinancialYear is always set to today's financial year, so every create or
    /// update marks the series as belonging to the current year.
    /// </summary>
    private void ApplySeries(DocumentSeries s, SeriesDto d, int fyStart)
    {
        s.BranchId = d.BranchId;
        s.NodeId = d.NodeId;
        s.DocumentType = d.DocumentType;
        s.Name = (d.Name ?? "").Trim();
        s.Pattern = (d.Pattern ?? "").Trim();
        s.Digits = d.Digits;
        s.NextNumber = d.NextNumber;
        s.ResetEachFinancialYear = d.ResetEachFinancialYear;
        s.IsDefault = d.IsDefault;
        s.CurrentFinancialYear = DocumentSeries.FinancialYear(DateOnly.FromDateTime(DateTime.Now), fyStart);
    }

    /// <summary>
    /// When s is the default, clears IsDefault on every other series with the same branch, counter
    /// and document type, so each such combination keeps one default. Other combinations are
    /// untouched, and a non-default s changes nothing.
    /// </summary>
    private async Task UnsetOtherDefaults(DocumentSeries s)
    {
        if (!s.IsDefault)
        {
            return;
        }
        List<DocumentSeries> others = await (from x in this._db.DocumentSeries
                                             where x.Id != s.Id && x.BranchId == s.BranchId && x.NodeId == s.NodeId && x.DocumentType == s.DocumentType && x.IsDefault
                                             select x).ToListAsync();
        foreach (DocumentSeries item in others)
        {
            item.IsDefault = false;
        }
    }

    /// <summary>
    /// Body for create and update. BranchId and NodeId are plain Guids, so the client must always
    /// send them, and ValidateSeries checks that both exist.
    /// </summary>
    public sealed record SeriesDto(Guid BranchId, Guid NodeId, DocumentType DocumentType, string? Name, string? Pattern, int Digits, long NextNumber, bool ResetEachFinancialYear, bool IsDefault);

    [HttpGet("series"), Permission("settings.series", PermissionAction.View)]
    public async Task<IActionResult> Series()
    {
        // Loads counters, branches and all series into memory and joins them there. It returns the
        // series with previews, the current financial-year label and the lookup lists the editor
        // needs.
        int fy = await this.FyStartMonth();
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        List<Node> nodes = await (from n in this._db.Nodes.AsNoTracking()
                                  select n).ToListAsync();
        List<Branch> branches = await (from b in this._db.Branches.AsNoTracking()
                                       select b).ToListAsync();
        List<DocumentSeries> all = await (from s in this._db.DocumentSeries.AsNoTracking()
                                          select s).ToListAsync();
        string thisFy = DocumentSeries.FinancialYear(today, fy);
        return this.Ok(new
        {
            financialYear = thisFy,
            series = from s in all
                     orderby s.DocumentType, s.Name
                     select new
                     {
                         // The preview uses 1 instead of NextNumber when the series resets each
                         // year and its stored year differs from the current one; a series stored
                         // for last year therefore previews as sequence 1. A series whose counter
                         // has no row shows code '?'.
                         s.Id,
                         s.BranchId,
                         branchName = branches.FirstOrDefault(b => b.Id == s.BranchId)?.Name,
                         s.NodeId,
                         nodeCode = nodes.FirstOrDefault(n => n.Id == s.NodeId)?.Code ?? "?",
                         documentType = s.DocumentType.ToString(),
                         typeLabel = TypeLabel(s.DocumentType),
                         s.Name,
                         s.Pattern,
                         s.Digits,
                         s.NextNumber,
                         s.ResetEachFinancialYear,
                         s.CurrentFinancialYear,
                         s.IsDefault,
                         preview = s.Format(s.ResetEachFinancialYear && s.CurrentFinancialYear != null && s.CurrentFinancialYear != thisFy ? 1L : s.NextNumber, today, (nodes.FirstOrDefault(n => n.Id == s.NodeId)?.Code ?? "?"), fy)
                     },
            nodes = from n in nodes
                    orderby n.Code
                    select new
                    {
                        n.Id,
                        n.Code,
                        n.Name,
                        n.BranchId
                    },
            branches = from b in branches
                       orderby b.IsHeadOffice descending, b.Name
                       select new
                       {
                           b.Id,
                           b.Name
                       },
            types = from t in Enum.GetValues<DocumentType>()
                    select new
                    {
                        // Each document type is listed with its label, whether SeriesRules treats
                        // it as a GST document, and its default pattern for the create form.
                        value = t.ToString(),
                        label = TypeLabel(t),
                        gst = SeriesRules.IsGstDocument(t),
                        defaultPattern = DocumentNumberService.DefaultPattern(t)
                    }
        });
    }

    [HttpPost("series/preview"), Permission("settings.series", PermissionAction.View)]
    public async Task<IActionResult> PreviewSeries(SeriesPreviewDto d)
    {
        // Dry run for the editor: builds an unsaved series from the request, validates it and
        // formats a sample number, then returns both. It always answers 200, and problems come
        // back in error.
        Node? node = await (from n in this._db.Nodes.AsNoTracking()
                            where n.Id == d.NodeId
                            select n).FirstOrDefaultAsync();
        DocumentSeries s = new DocumentSeries
        {
            DocumentType = d.DocumentType,
            Name = d.Name ?? "x",
            Pattern = (d.Pattern ?? "").Trim(),
            Digits = d.Digits,
            NextNumber = d.NextNumber,
            ResetEachFinancialYear = d.ResetEachFinancialYear
        };
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        int fyStart = await this.FyStartMonth();
        // An unknown or absent counter is formatted with code 'S' instead of failing.
        string code = node?.Code ?? "S";
        string? err = SeriesRules.Validate(s, code, today, fyStart);
        string next;
        // Formatting is skipped, leaving the preview empty, when the pattern lacks {SEQ} or Digits
        // is outside 1 to 10.
        if (s.Pattern.Contains("{SEQ}") && s.Digits >= 1 && s.Digits <= 10)
        {
            // NextNumber below 1 is shown as 1; for example, 0 previews as the first number.
            next = s.Format(Math.Max(1L, s.NextNumber), today, code, fyStart);
        }
        else
        {
            next = "";
        }
        return this.Ok(new
        {
            preview = next,
            length = next.Length,
            error = err
        });
    }

    [HttpPost("series"), Permission("settings.series", PermissionAction.Create)]
    public async Task<IActionResult> CreateSeries(SeriesDto d)
    {
        // Builds the series and validates it. It becomes the default when it is the first for its
        // branch, counter and document type, whatever the request said. Competing defaults are
        // then cleared and everything is saved together.
        DocumentSeries s = new DocumentSeries
        {
            CompanyId = this.Company
        };
        int fyStart = await this.FyStartMonth();
        this.ApplySeries(s, d, fyStart);
        // Validation runs on the fully applied entity before it is added to the context, so a
        // rejected request leaves nothing tracked.
        IActionResult? rejected = await this.ValidateSeries(d, null, s);
        if (rejected != null)
        {
            return rejected;
        }
        // With no existing series for this combination, IsDefault is forced to true, so a
        // combination never starts without a default.
        bool anySame = await (from x in this._db.DocumentSeries
                              where x.BranchId == s.BranchId && x.NodeId == s.NodeId && x.DocumentType == s.DocumentType
                              select x.Id).AnyAsync();
        if (!anySame)
        {
            s.IsDefault = true;
        }
        await this.UnsetOtherDefaults(s);
        this._db.DocumentSeries.Add(s);
        await this._db.SaveChangesAsync();
        return this.Ok(new { s.Id });
    }

    [HttpPut("series/{id:guid}"), Permission("settings.series", PermissionAction.Edit)]
    public async Task<IActionResult> UpdateSeries(Guid id, SeriesDto d)
    {
        // Validates a detached copy that carries the same Id and company, so the tracked row stays
        // unchanged when validation fails. Only after that is the request applied to the real row,
        // competing defaults cleared, an audit row added and everything saved.
        DocumentSeries? s = await (from x in this._db.DocumentSeries
                                   where x.Id == id
                                   select x).FirstOrDefaultAsync();
        if (s == null)
        {
            return this.NotFound(new { error = "Series not found." });
        }
        DocumentSeries copy = new DocumentSeries
        {
            Id = s.Id,
            CompanyId = s.CompanyId
        };
        int fyStart = await this.FyStartMonth();
        this.ApplySeries(copy, d, fyStart);
        IActionResult? rejected = await this.ValidateSeries(d, id, copy);
        if (rejected != null)
        {
            return rejected;
        }
        fyStart = await this.FyStartMonth();
        this.ApplySeries(s, d, fyStart);
        await this.UnsetOtherDefaults(s);
        // The audit detail records the new pattern and next number; for example, 'INV/{SEQ} next
        // 120'.
        this._db.AuditLogs.Add(new AuditLog
        {
            CompanyId = this.Company,
            UserId = this._ctx.UserId,
            AtUtc = DateTime.UtcNow,
            Action = "settings.series",
            Entity = "DocumentSeries",
            EntityId = id,
            Detail = $"{s.Pattern} next {s.NextNumber}"
        });
        await this._db.SaveChangesAsync();
        return this.Ok(new { s.Id });
    }

    [HttpDelete("series/{id:guid}"), Permission("settings.series", PermissionAction.Delete)]
    public async Task<IActionResult> DeleteSeries(Guid id)
    {
        DocumentSeries? s = await (from x in this._db.DocumentSeries
                                   where x.Id == id
                                   select x).FirstOrDefaultAsync();
        if (s == null)
        {
            return this.NotFound(new { error = "Series not found." });
        }
        // Deletion is allowed only for a series that has not issued numbers. NextNumber 5 is
        // refused and NextNumber 1 is allowed. NextNumber 0 is allowed only while
        // CurrentFinancialYear is null, which ApplySeries never leaves it.
        if (s.NextNumber > 1 || (s.CurrentFinancialYear != null && s.NextNumber != 1))
        {
            return this.UnprocessableEntity(new { error = "This series has already issued numbers, so it cannot be deleted (numbers would repeat). Edit it instead." });
        }
        this._db.DocumentSeries.Remove(s);
        await this._db.SaveChangesAsync();
        return this.NoContent();
    }

    public sealed record SeriesPreviewDto(Guid NodeId, DocumentType DocumentType, string? Name, string? Pattern, int Digits, long NextNumber, bool ResetEachFinancialYear);

    /// <summary>
    /// Month in which the company's financial year starts, read fresh from the company row on each
    /// call. FirstAsync throws if that row does not exist.
    /// </summary>
    private async Task<int> FyStartMonth()
    {
        return await (from c in this._db.Companies.AsNoTracking()
                      where c.Id == this.Company
                      select c.FinancialYearStartMonth).FirstAsync();
    }

    private async Task<string?> SettingValue(string k)
    {
        return await this._settings.GetAsync(this.Company, k);
    }

    public sealed record LedgerMapDto(SystemAccount Role, Guid AccountId);

    /// <summary>
    /// Ordered list of the 24 posting roles shown on the ledger-mapping screen, each with a label
    /// and a hint. LedgerMapping returns roles in this order, and Label uses it for error messages.
    /// </summary>
    private static readonly (SystemAccount Role, string Label, string Hint)[] LedgerRoles = new (SystemAccount, string, string)[24]
    {
            (SystemAccount.Cash, "Cash", "Cash sales, cash receipts / payments"),
            (SystemAccount.Sales, "Sales", "Taxable value of sales"),
            (SystemAccount.SalesReturn, "Sales return", "Credit notes"),
            (SystemAccount.Purchase, "Purchase", "Taxable value of purchases"),
            (SystemAccount.PurchaseReturn, "Purchase return", "Debit notes"),
            (SystemAccount.OutputCgst, "Output CGST", "GST collected on sales"),
            (SystemAccount.OutputSgst, "Output SGST", "GST collected on sales"),
            (SystemAccount.OutputIgst, "Output IGST", "Inter-state sales"),
            (SystemAccount.OutputCess, "Output cess", ""),
            (SystemAccount.InputCgst, "Input CGST", "GST paid on purchases"),
            (SystemAccount.InputSgst, "Input SGST", "GST paid on purchases"),
            (SystemAccount.InputIgst, "Input IGST", "Inter-state purchases"),
            (SystemAccount.InputCess, "Input cess", ""),
            (SystemAccount.RoundOff, "Round off", "Bill rounding difference"),
            (SystemAccount.DiscountAllowed, "Discount allowed", "Less amount / bill discount"),
            (SystemAccount.DiscountReceived, "Discount received", "Supplier discounts"),
            (SystemAccount.FreightInward, "Freight inward", "Freight on purchases"),
            (SystemAccount.FreightOutward, "Freight outward", "Delivery charges"),
            (SystemAccount.CardChargesCollected, "Card charges", "Card surcharge collected"),
            (SystemAccount.CashShortExcess, "Cash short / excess", "Shift closing difference"),
            (SystemAccount.StockAdjustment, "Stock adjustment", "Damage / physical stock difference"),
            (SystemAccount.WalkInCustomer, "Walk-in customer", "Sales without a customer ledger"),
            (SystemAccount.LoyaltyRedeemed, "Loyalty redemption", "Points redeemed as payment"),
            (SystemAccount.OpeningBalanceDifference, "Opening balance difference", "Balancing figure for openings")
    };

    /// <summary>
    /// A role absent from LedgerRoles yields the default tuple, whose Label is null, so the enum
    /// name is used instead; for example, SystemAccount.None gives 'None'.
    /// </summary>
    private static string Label(SystemAccount r)
    {
        return LedgerRoles.FirstOrDefault(x => x.Role == r).Label ?? r.ToString();
    }

    /// <summary>
    /// Display name for a document type; types not listed fall back to the enum name.
    /// </summary>
    private static string TypeLabel(DocumentType t)
    {
        return t switch
        {
            DocumentType.TaxInvoice => "Sales invoice",
            DocumentType.Bill => "Bill of supply",
            DocumentType.SalesReturn => "Sales return",
            DocumentType.SalesOrder => "Sales order",
            DocumentType.PurchaseReturn => "Purchase return",
            DocumentType.PurchaseOrder => "Purchase order",
            DocumentType.Purchase => "Goods receipt",
            DocumentType.StockAdjustment => "Stock adjustment",
            DocumentType.StockTransfer => "Stock transfer",
            DocumentType.CreditNote => "Credit note",
            DocumentType.DebitNote => "Debit note",
            _ => t.ToString()
        };
    }

    /// <summary>
    /// Map each system ledger role (cash-sales account, sales account, GST collected, …) to an account
    /// in the company's chart of accounts.
    /// </summary>
    [HttpGet("ledger-mapping"), Permission("settings.ledger-mapping", PermissionAction.View)]
    public async Task<IActionResult> LedgerMapping()
    {
        // An account belongs to a role through its System field, so the current mapping is read
        // directly from the accounts.
        List<Account> accounts = await (from a in this._db.Accounts.AsNoTracking()
                                        select a).ToListAsync();
        Dictionary<Guid, string> groups = await (from g in this._db.AccountGroups.AsNoTracking()
                                                 select g).ToDictionaryAsync(g => g.Id, g => g.Name);
        // Customer and supplier ledgers (each party's LedgerId) are left out of the choices, along
        // with inactive accounts.
        HashSet<Guid> partyLedgers = (await (from p in this._db.Parties.AsNoTracking()
                                             select p.LedgerId).ToListAsync()).ToHashSet();
        var assignable = from a in accounts
                         where a.IsActive && !partyLedgers.Contains(a.Id)
                         orderby a.Name
                         select new
                         {
                             a.Id,
                             a.Name,
                             groupName = groups.GetValueOrDefault(a.GroupId, ""),
                             system = a.System.ToString()
                         };
        return this.Ok(new
        {
            roles = from r in LedgerRoles
                    select new
                    {
                        // For each role, the first account whose System equals it is reported. A
                        // role with no such account gets null id, name and group.
                        role = r.Role.ToString(),
                        r.Label,
                        r.Hint,
                        accountId = accounts.FirstOrDefault(a => a.System == r.Role)?.Id,
                        accountName = accounts.FirstOrDefault(a => a.System == r.Role)?.Name,
                        groupName = (accounts.FirstOrDefault(a => a.System == r.Role) == null) ? null : groups.GetValueOrDefault(accounts.FirstOrDefault(a => a.System == r.Role)!.GroupId)
                    },
            accounts = assignable
        });
    }

    [HttpPut("ledger-mapping"), Permission("settings.ledger-mapping", PermissionAction.Edit)]
    public async Task<IActionResult> SaveLedgerMapping(List<LedgerMapDto> rows)
    {
        if (rows.Any((LedgerMapDto r) => r.Role == SystemAccount.None))
        {
            return this.Bad("Invalid posting type.");
        }
        if (rows.GroupBy((LedgerMapDto r) => r.Role).Any((IGrouping<SystemAccount, LedgerMapDto> g) => g.Count() > 1))
        {
            return this.Bad("Each posting type can be mapped only once.");
        }
        IGrouping<Guid, LedgerMapDto>? dup = rows.GroupBy((LedgerMapDto r) => r.AccountId).FirstOrDefault((IGrouping<Guid, LedgerMapDto> g) => g.Count() > 1);
        if (dup != null)
        {
            return this.Bad("One ledger cannot be used for two posting types: " + string.Join(", ", dup.Select((LedgerMapDto d) => Label(d.Role))) + ".");
        }
        List<Account> accounts = await (from a in this._db.Accounts
                                        select a).ToListAsync();
        HashSet<Guid> partyLedgers = (await (from p in this._db.Parties.AsNoTracking()
                                             select p.LedgerId).ToListAsync()).ToHashSet();
        // final starts as each account's current role and ends as the role it should hold.
        // Accounts are loaded tracked, so setting System below is saved.
        Dictionary<Guid, SystemAccount> final = accounts.ToDictionary(a => a.Id, a => a.System);
        foreach (LedgerMapDto r in rows)
        {
            Account? acct = accounts.FirstOrDefault(a => a.Id == r.AccountId);
            if (acct == null || !acct.IsActive)
            {
                return this.Bad(Label(r.Role) + ": ledger not found or inactive.");
            }
            if (partyLedgers.Contains(acct.Id))
            {
                return this.Bad(Label(r.Role) + ": a customer / supplier ledger cannot be a default posting ledger.");
            }
            // For every requested role, every account that holds it now is freed first, so the
            // role moves to its new account instead of being held twice.
            foreach (Account holder in from a in accounts
                                       where final[a.Id] == r.Role
                                       select a)
            {
                final[holder.Id] = SystemAccount.None;
            }
        }
        // A target account that still holds a role not in this request is refused with 422 rather
        // than being silently unmapped. Example: Cash is on A and Sales is on B. The request [Cash
        // to B] frees A, but B still holds Sales, so it fails. The request [Cash to B, Sales to A]
        // frees both, then gives B Cash and A Sales.
        foreach (LedgerMapDto r in rows)
        {
            // This lookup cannot throw, because the first loop already returned for any account id
            // that was not loaded.
            SystemAccount cur = final[r.AccountId];
            if (cur != SystemAccount.None && cur != r.Role)
            {
                return this.UnprocessableEntity(new { error = $"'{accounts.First(a => a.Id == r.AccountId).Name}' is already the {Label(cur)} ledger. Map {Label(cur)} to another ledger first." });
            }
            final[r.AccountId] = r.Role;
        }
        // Only accounts whose role actually changes are written and counted. Re-sending the
        // current mapping gives changed 0, with no audit row and no save.
        int changed = 0;
        foreach (Account account in from a in accounts
                                    where a.System != final[a.Id]
                                    select a)
        {
            account.System = final[account.Id];
            changed++;
        }
        if (changed > 0)
        {
            this._db.AuditLogs.Add(new AuditLog
            {
                CompanyId = this.Company,
                UserId = this._ctx.UserId,
                AtUtc = DateTime.UtcNow,
                Action = "settings.ledger-mapping",
                Detail = string.Join(", ", rows.Select((LedgerMapDto r) => $"{r.Role}={r.AccountId}"))
            });
            await this._db.SaveChangesAsync();
        }
        return this.Ok(new
        {
            changed
        });
    }
}
