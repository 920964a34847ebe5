/*
 * Action kinds for permission checks, and a start screen for each role.
 */
namespace BririVex.Domain.Security;

public enum PermissionAction
{
    View,
    Create,
    Edit,
    Delete,
    Print,
    Export,
    Approve
}

public enum HomePage
{
    Admin,
    Cashier,
    Manager
}
