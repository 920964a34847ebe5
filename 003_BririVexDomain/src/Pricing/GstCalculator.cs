/*
 * Computes a whole bill in one pass: line gross and item discount, a bill discount shared across
 * lines, tax folding for inclusive prices, GST and cess, then charges, the less amount and final
 * rounding. Calculate calls Split for every line and charge tax, and calls Round once on the grand
 * total. IsInterState is a standalone helper: a blank company or place-of-supply code means
 * intra-state, and trimmed codes are compared case-sensitively.
 */
namespace BririVex.Domain.Pricing;

/// <summary>
/// The pricing kernel. Rules:
///  1. Line amount = qty × price, minus item discount (amount wins over %).
///  2. If PriceIncludesTax, net → taxable base = net × 100 / (100 + rate + cess%). Else taxable = base.
///  3. Bill discount (if any) is spread across lines by their post-item-discount value,
///     so taxes recompute on the reduced base ("discount before tax" accounting).
///  4. GST split: CGST + SGST for intra-state (or walk-in), IGST for inter-state.
///  5. Charges (freight, etc.) get their own tax and are added before rounding.
///  6. Rounding: None / NearestRupee / NearestFiftyPaise / Up / Down — difference shown on bill.
/// Pure: no I/O, no clock, no floats.
/// </summary>
public static class GstCalculator
{
    /// <summary>Round to 2dp with AwayFromZero.</summary>
    public static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Result lines keep the input order, which the slab summary relies on when it pairs result
    /// line i with bill.Lines[i]. Example: qty 3 × 10.50 = 31.50, a 10% item discount is 3.15, and
    /// net is 28.35.
    /// </summary>
    public static BillResult Calculate(BillInput bill)
    {
        // Stage 1: raw per-line amounts (after item discount).
        // Item discount: Amount (a rupee figure) wins over Percent when both are set;
        // an Amount larger than the gross is capped at the gross so taxable can't go negative.
        var gross = bill.Lines.Select(l =>
        {
            var g = R2(l.Qty * l.Price);
            var itemDisc = l.DiscountAmount > 0 ? Math.Min(R2(l.DiscountAmount), g) : R2(g * l.DiscountPercent / 100m);
            return (l, g, itemDisc, net: g - itemDisc);
        }).ToList();

        var sumNet = gross.Sum(p => p.net);

        // Stage 2: bill-level discount (cash discount), either Amount (rupees, wins over Percent)
        // or Percent, capped so it can't push the bill negative.
        var billDisc = bill.BillDiscountAmount > 0
            ? Math.Min(R2(bill.BillDiscountAmount), sumNet)
            : R2(sumNet * bill.BillDiscountPercent / 100m);
        // Bill discount is spread by weight; the last line with a value takes the remainder so no paisa is lost
        // (independent rounding can leave 1-2 paise unallocated on multi-line bills).
        var spreadShare = new decimal[gross.Count];
        // Example: a discount of 10 over nets 30, 30 and 30 gives 3.33 and 3.33, and the last line
        // takes 10 − 6.66 = 3.34. With no discount, or a zero sum, every share stays zero.
        if (billDisc > 0 && sumNet > 0)
        {
            decimal acc = 0;
            // Lines after the last positive net are never reached and keep a zero share; -1 can't
            // occur here because sumNet > 0.
            int lastNonZero = gross.FindLastIndex(p => p.net > 0);
            for (int i = 0; i < gross.Count; i++)
            {
                if (i == lastNonZero) { spreadShare[i] = billDisc - acc; break; }
                spreadShare[i] = R2(billDisc * gross[i].net / sumNet);   // proportional to post-item-discount value
                acc += spreadShare[i];
            }
        }

        var lines = new List<LineResult>(gross.Count);
        for (int i = 0; i < gross.Count; i++)
        {
            var (l, g, itemDisc, net) = gross[i];
            // disc is the value after both discounts: the inclusive amount when PriceIncludesTax
            // is set, otherwise the taxable base.
            var disc = net - spreadShare[i];
            decimal rate = l.GstPercent + l.CessPercent;

            // Tax folding when rates include tax.
            decimal taxable = l.PriceIncludesTax && rate > 0
                ? R2(disc * 100m / (100m + rate))
                : disc;

            decimal gst, cess;
            if (l.PriceIncludesTax)
            {
                // Taking gst as the remainder keeps taxable + gst + cess equal to disc. Example:
                // disc 140 at 28% GST and 12% cess gives taxable 100, tax 40, cess 12 and gst 28.
                var taxAmt = disc - taxable;
                cess = rate > 0 ? R2(taxAmt * l.CessPercent / rate) : 0;
                gst = taxAmt - cess;
            }
            else
            {
                gst = R2(taxable * l.GstPercent / 100m);
                cess = R2(taxable * l.CessPercent / 100m);
            }

            var split = Split(gst, bill.InterState);
            var lt = taxable + gst + cess;

            // A negative MRP counts as zero. Profit is measured on the taxable value, so it falls
            // with both discounts but ignores tax.
            var mrpVal = Math.Max(l.Mrp, 0m) * l.Qty;
            var profit = taxable - l.LandingCost * l.Qty;
            lines.Add(new LineResult(g, itemDisc, spreadShare[i], taxable,
                split.cgst, split.sgst, split.igst, cess, lt, R2(mrpVal), R2(profit)));
        }

        // Charges (freight, etc.): base + its own tax.
        decimal charges = 0, chargesTax = 0, chargesCgst = 0, chargesSgst = 0, chargesIgst = 0;
        // A null Charges list means no charges; charge tax uses the same interstate split and
        // carries no cess.
        foreach (var ch in bill.Charges ?? Array.Empty<Charge>())
        {
            var t = R2(ch.Amount * ch.GstPercent / 100m);
            var split = Split(t, bill.InterState);
            charges += R2(ch.Amount);
            chargesTax += t;
            chargesCgst += split.cgst; chargesSgst += split.sgst; chargesIgst += split.igst;
        }

        // Bill CGST, SGST and IGST include charge tax, while the taxable and cess totals cover
        // lines only.
        var taxableSum = lines.Sum(x => x.Taxable);
        var cgst = lines.Sum(x => x.Cgst) + chargesCgst;
        var sgst = lines.Sum(x => x.Sgst) + chargesSgst;
        var igst = lines.Sum(x => x.Igst) + chargesIgst;
        var cessSum = lines.Sum(x => x.Cess);

        var less = R2(bill.LessAmount);
        var sumLine = lines.Sum(x => x.Net);
        // LessAmount comes off after tax, so it lowers the grand total without touching the
        // taxable value or any tax.
        var gt = sumLine + charges + chargesTax - less;
        // The reported round-off is rounded − gt. Example: 36.30 at NearestFiftyPaise doubles to
        // 72.6, rounds to 73 and halves to 36.50, a difference of +0.20.
        var rounded = Round(gt, bill.Rounding);
        var mrpTotal = lines.Sum(x => x.MrpValue);
        var netTotal = lines.Sum(x => x.Net);

        // Per-GST-slab summary.
        var slabs = lines.Select((x, i) => (x, rate: bill.Lines[i].GstPercent))
            .GroupBy(t => t.rate)
            .OrderBy(g => g.Key)
            .Select(g => new GstSlab(g.Key,
                g.Sum(t => t.x.Taxable), g.Sum(t => t.x.Cgst), g.Sum(t => t.x.Sgst),
                g.Sum(t => t.x.Igst), g.Sum(t => t.x.Cess)))
            .ToList();

        // The slabs above group lines by GST percent alone, in ascending order, and leave out
        // charges. The MRP saving is zero unless the MRP total exceeds the line total.
        return new BillResult(lines,
            lines.Sum(x => x.Gross), lines.Sum(x => x.Discount), billDisc,
            taxableSum, cgst, sgst, igst, cessSum, charges, chargesTax, less,
            gt, rounded - gt, rounded,
            mrpTotal, mrpTotal > netTotal ? mrpTotal - netTotal : 0, lines.Sum(x => x.Profit),
            slabs);
    }

    /// <summary>CGST/SGST/IGST split from one GST amount.
    /// Intra-state halves the gst; the half is truncated (ToZero) for CGST and the remainder
    /// goes to SGST, so CGST+SGST always equal the original gst exactly.</summary>
    public static (decimal cgst, decimal sgst, decimal igst) Split(decimal gst, bool interState)
    {
        // Intra-state example: 0.05 halves to 0.025, which is truncated to 0.02 for CGST, leaving
        // 0.03 for SGST.
        if (interState) return (0, 0, gst);
        var half = Math.Round(gst / 2m, 2, MidpointRounding.ToZero);
        return (half, gst - half, 0);
    }

    /// <summary>Final rounding applied to the grand total, with rounding-off picture.</summary>
    public static decimal Round(decimal v, RoundingMode mode) => mode switch
    {
        RoundingMode.NearestRupee => Math.Round(v, 0, MidpointRounding.AwayFromZero),
        RoundingMode.NearestFiftyPaise => Math.Round(v * 2m, 0, MidpointRounding.AwayFromZero) / 2m,
        RoundingMode.Up => Math.Ceiling(v),  // Ceiling(36.0001)=37, rounds UP — matching its name.
        RoundingMode.Down => Math.Floor(v),
        _ => R2(v)
    };

    /// <summary>Determine inter-state from company vs customer state-code.</summary>
    public static bool IsInterState(string? companyStateCode, string? placeOfSupply)
        => !string.IsNullOrWhiteSpace(placeOfSupply)
            && !string.IsNullOrWhiteSpace(companyStateCode)
            && !string.Equals(companyStateCode.Trim(), placeOfSupply.Trim(), StringComparison.Ordinal);
}
