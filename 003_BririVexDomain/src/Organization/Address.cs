/*
 * Holds a postal address as optional text parts, embedded by the company, branch, party and
 * employee records; Pincode and StateCode are strings.
 */
namespace BririVex.Domain.Organization;

/// <summary>
/// Indian address — Kerala-friendly: village + district + state.
/// </summary>
public class Address
{
    public string? Line1 { get; set; }       // House / Door no
    public string? Line2 { get; set; }       // Building / Colony
    public string? Line3 { get; set; }       // Village / Locality
    public string? City { get; set; }
    public string? District { get; set; }
    public string? State { get; set; }
    public string? StateCode { get; set; }
    public string? Pincode { get; set; }
}
